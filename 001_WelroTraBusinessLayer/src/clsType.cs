/*
 * Business object with a byte ID and a Name. Its setters report a change by field name only when
 * the value differs. AddValidationRules adds not-null rules for both properties and caps Name at
 * 50 characters.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using WelroTra.BusinessLayer.Validation;

namespace WelroTra.BusinessLayer
{
    [Serializable()]
    public class clsType : BusinessObjectBase  
    {

        public enum clsTypeFields
        {
            ID,
			Name
        }

        private byte _ID;
        private string _Name;

        public byte ID
	    {
		    get 
		    { 
			    return _ID;
		    }
		
		    set 
		    { 
                if(_ID != value)
                {  
			        _ID = value;
                    PropertyHasChanged(clsTypeFields.ID.ToString());
                }
            }
        }

        public string Name
	    {
		    get 
		    { 
			    return _Name;
		    }
    		
		    set 
		    { 
                if (_Name != value)
                {
    			    _Name = value;
                    PropertyHasChanged(clsTypeFields.Name.ToString() );
                }
            }
        }

        internal override void AddValidationRules()
        {
            ValidationRules.AddRules(new ValidateRuleNotNull(clsTypeFields.ID.ToString(), "ID"));
            ValidationRules.AddRules(new ValidateRuleNotNull(clsTypeFields.Name.ToString(), "Name"));
            // Name gets two rules. A null Name fails the not-null rule, while an empty string
            // passes both, since the length rule skips empty values.
            ValidationRules.AddRules(new ValidateRuleStringMaxLength(clsTypeFields.Name.ToString(), "Name", 50));

        }


    }
}
