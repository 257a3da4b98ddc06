/*
 * Validation rule that fails only when the value is null, and then gives a message that uses the
 * friendly name.
 */
namespace WelroTra.BusinessLayer.Validation
{
    internal class ValidateRuleNotNull : ValidateRuleBase
    {
        /// <summary>
        /// The property name doubles as the friendly name in messages.
        /// </summary>
        public ValidateRuleNotNull(string propertyName)
            : this(propertyName, propertyName)
        { }

        public ValidateRuleNotNull(string propertyName, string friendlyName)
            : base(propertyName, friendlyName)
        { }

        internal override bool Validate(object value)
        {
            if (value == null)
            {
                Description = string.Format("{0} cannot be null.", FriendlyName);
                return false;
            }
            Description = string.Empty;
            return true;
        }
    }
}
