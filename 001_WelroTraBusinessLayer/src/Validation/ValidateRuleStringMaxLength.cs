/*
 * Validation rule that limits a string's length. Null, empty strings and a Length of -1 always
 * pass.
 */
namespace WelroTra.BusinessLayer.Validation
{
    internal class ValidateRuleStringMaxLength : ValidateRuleBase
    {
        public ValidateRuleStringMaxLength(string propertyName, int length)
            : this(propertyName, propertyName, length)
        { }

        //fields
        private int _length = 0;

        public ValidateRuleStringMaxLength(string propertyName, string friendlyName, int length)
            : base(propertyName, friendlyName)
        {
            _length = length;
        }

        public int Length
        {
            get { return _length; }
        }

        internal override bool Validate(object value)
        {
            // value must be a string or null, since the cast throws on any other type.
            string valueString = (string)value;
            // Example: with Length 50, a 51-character value fails and sets the message, while a
            // 50-character value passes.
            if (!(string.IsNullOrEmpty(valueString) || Length == -1))
                if (valueString.Length > Length)
                {
                    Description = string.Format("{0} cannot be greater then {1} characters.", FriendlyName, Length.ToString());
                    return false;
                }
            Description = string.Empty;
            return true;
        }
    }
}
