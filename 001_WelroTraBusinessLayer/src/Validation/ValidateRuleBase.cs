/*
 * Base for validation rules that each check one value for one named property. A subclass
 * implements Validate and sets Description to the failure message, or back to empty on success.
 * RuleName joins the property name with the rule's runtime type.
 */
namespace WelroTra.BusinessLayer.Validation
{
    public abstract class ValidateRuleBase
    {
        private string _propertyName = string.Empty;
        private string _friendlyName = string.Empty;
        private string _description = string.Empty;

        //abstract methods definition
        internal abstract bool Validate(object value);

        //constructor
        public ValidateRuleBase(string propertyName, string friendlyName)
        {
            _propertyName = propertyName;
            _friendlyName = friendlyName;
        }

        //properties
        internal string RuleName
        {
            // GetType().ToString() gives the full type name. Example: Name with
            // ValidateRuleNotNull gives
            // "Name_WelroTra.BusinessLayer.Validation.ValidateRuleNotNull".
            get { return PropertyName + "_" + this.GetType().ToString(); }
        }

        public string PropertyName
        {
            get { return _propertyName; }
        }

        public string FriendlyName
        {
            get { return _friendlyName; }
        }

        /// <summary>
        /// Only subclasses can write it, and each rule here rewrites it on every Validate call.
        /// </summary>
        public string Description
        {
            get { return _description; }
            protected set { _description = value; }
        }
    }
}
