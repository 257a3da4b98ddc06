using System;
using System.Collections.Generic;
using WelroTra.BusinessLayer.Validation;

namespace WelroTra.BusinessLayer
{
    /// <summary>
    /// Base of the business objects: holds their validation rules and the rules they break.
    /// The rule lists are not serialized; they are built again on first use.
    /// </summary>
    [Serializable()]
    public abstract class BusinessObjectBase
    {
        [NonSerialized]
        private BrokenRulesList _brokenRulesList;
        [NonSerialized]
        private ValidationRulesList _validationRules;

        internal class ValidationRulesList : List<ValidateRuleBase>
        {
            internal void AddRules(ValidateRuleBase rule)
            {
                this.Add(rule);
            }
        }

        public BrokenRulesList BrokenRulesList
        {
            get { return _brokenRulesList ?? (_brokenRulesList = new BrokenRulesList()); }
        }

        internal ValidationRulesList ValidationRules
        {
            get
            {
                // AddValidationRules fills the list through this property, so the list is
                // assigned before it is called.
                if (_validationRules == null)
                {
                    _validationRules = new ValidationRulesList();
                    AddValidationRules();
                }
                return _validationRules;
            }
        }

        /// <summary>
        /// Checks every rule against the current values, so a property never set is checked too.
        /// </summary>
        public bool IsValid
        {
            get
            {
                ValidateRules(null);
                return BrokenRulesList.Count == 0;
            }
        }

        internal abstract void AddValidationRules();

        /// <summary>
        /// Checks the rules of the changed property only.
        /// </summary>
        protected void PropertyHasChanged(string propertyName)
        {
            ValidateRules(propertyName);
        }

        /// <summary>
        /// A null propertyName checks every rule. Each rule reads its property by name.
        /// </summary>
        private void ValidateRules(string propertyName)
        {
            foreach (ValidateRuleBase rule in ValidationRules)
            {
                if (propertyName != null && rule.PropertyName != propertyName)
                    continue;
                if (rule.Validate(GetType().GetProperty(rule.PropertyName).GetValue(this, null)))
                    BrokenRulesList.Remove(rule);
                else
                    BrokenRulesList.Add(rule);
            }
        }
    }
}
