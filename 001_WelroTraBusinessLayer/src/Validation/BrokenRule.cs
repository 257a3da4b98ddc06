/*
 * Holds a read-only copy of a failed validation rule's name, description and property name. The
 * values are taken when the object is built, so later changes to the rule's Description do not
 * alter it.
 */
namespace WelroTra.BusinessLayer.Validation
{
    public class BrokenRule
    {
        private string _ruleName = string.Empty;
        private string _description = string.Empty;
        private string _propertyName = string.Empty;

        public BrokenRule(ValidateRuleBase rule)
        {
            // The rule must not be null, since its members are read directly. RuleName is the key
            // BrokenRulesList compares when it replaces or removes an entry.
            this._ruleName = rule.RuleName;
            this._description = rule.Description;
            this._propertyName = rule.PropertyName;
        }

        public string RuleName
        {
            get
            {
                return this._ruleName;
            }
        }

        public string Description
        {
            get
            {
                return this._description;
            }
        }

        public string PropertyName
        {
            get
            {
                return this._propertyName;
            }
        }
    }
}
