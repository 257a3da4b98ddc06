/*
 * Checks that a property value is a string matching a regular expression. Each call to Validate
 * sets the rule's Description to a failure message or clears it back to empty.
 */
using System;
using System.Text.RegularExpressions;

namespace WelroTra.BusinessLayer.Validation
{
	internal class ValidateRuleRegexMatching : ValidateRuleBase
	{
        /// <summary>
        /// The property name doubles as the friendly name in the failure message.
        /// </summary>
        public ValidateRuleRegexMatching(string propertyName, string regularExpression)
            : this(propertyName, propertyName, regularExpression)
        {

        }
		private string _regexExpression = string.Empty;
		public ValidateRuleRegexMatching(string propertyName, string friendlyName, string regularExpression)
            : base(propertyName, friendlyName)
		{
            this._regexExpression = regularExpression;
		}
		public string RegexExpression
		{
			get
			{
				return this._regexExpression;
			}
		}
		internal override bool Validate(object value)
		{
			// Null fails without running the regex, and a non-string value makes the cast throw.
			// IsMatch accepts a match anywhere in the string unless the pattern is anchored, so
			// \d+ accepts "ab1".
			if (value == null || !Regex.IsMatch((string)value, this.RegexExpression))
			{
                this.Description = String.Format("{0} is not valid.", this.FriendlyName);
				return false;
			}
			this.Description = string.Empty;
			return true;
		}
	}
}
