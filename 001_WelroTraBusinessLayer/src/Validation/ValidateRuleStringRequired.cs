/*
 * Validation rule that fails on a null or empty string and passes anything else, including a
 * string of only whitespace.
 */
namespace WelroTra.BusinessLayer.Validation
{
    internal class ValidateRuleStringRequired : ValidateRuleBase
    {
        public ValidateRuleStringRequired(string propertyName)
            : this(propertyName, propertyName)
        { }

        public ValidateRuleStringRequired(string propertyName, string friendlyName)
            : base(propertyName, friendlyName)
        { }

        internal override bool Validate(object value)
        {
            // Any value that is not a string makes this cast throw, so the rule suits string
            // properties only.
            string valueString = (string)value;
            if (string.IsNullOrEmpty(valueString))
            {
                Description = string.Format("{0} is required.", FriendlyName);
                return false;
            }
            Description = string.Empty;
            return true;
        }
    }
}
