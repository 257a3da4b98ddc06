using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelroTra.BusinessLayer.Validation
{
    /// <summary>
    /// Holds at most one entry per rule name, since Add removes any earlier entry for the same
    /// rule.
    /// </summary>
    public class BrokenRulesList : List<BrokenRule>
    {
        internal void Add(ValidateRuleBase rule)
        {
            // Make sure this rule isn't already in the list.
            this.Remove(rule);
            // The new entry copies the rule's current description, so it reflects the latest
            // failure text.
            this.Add(new BrokenRule(rule));
        }

        /// <summary>
        /// Removes only the last entry with a matching rule name; Add keeps names unique, so one
        /// removal is enough.
        /// </summary>
        internal void Remove(ValidateRuleBase rule)
        {
            // Move through the list backwards and remove the first matching item.
            for (int i = this.Count - 1; i >= 0; i--)
            {
                // Check to see if the rules match up.
                if (this[i].RuleName == rule.RuleName)
                {
                    this.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns a string with all of the broken rule descriptions separated by a new line.
        /// </summary>
        /// <returns></returns>
        public string GetBrokenRulesDescription()
        {
            return GetBrokenRulesDescription(null);
        }

        /// <summary>
        /// Returns a string with all of the broken rule descriptions for the specified property
        /// name separated by a new line.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public string GetBrokenRulesDescription(string propertyName)
        {
            StringBuilder sb = new StringBuilder();
            foreach (BrokenRule br in this)
            {
                // If we are looking for all the broken rules(propertyName is null) or if the rule matches the property name requested
                if (!string.IsNullOrEmpty(propertyName) && !br.PropertyName.Equals(propertyName))
                    continue;

                // Add a new line if the StringBuilder is not empty.
                if (sb.Length > 0)
                    sb.Append(Environment.NewLine);

                // Append the description to the result.
                sb.Append(br.Description);
            }
            // Returns an empty string when the list is empty or no rule matches.
            return sb.ToString();
        }

        /// <summary>
        /// Returns a string with all of the broken rule descriptions separated by a new line.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this.GetBrokenRulesDescription();
        }
    }
}
