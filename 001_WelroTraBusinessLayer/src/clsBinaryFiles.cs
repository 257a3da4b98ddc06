/*
 * Business object for a binary file's key and contents. Each setter stores a new value and passes
 * the property's enum name to PropertyHasChanged, but only when the value differs.
 * AddValidationRules registers not-null rules for both properties.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using WelroTra.BusinessLayer.Validation;

namespace WelroTra.BusinessLayer
{
    [Serializable()]
    public class clsBinaryFiles : BusinessObjectBase  
    {

        public enum clsBinaryFilesFields
        {
            BinaryID,
			FileData
        }

        private int _BinaryID;
        private byte[] _FileData;

        public int BinaryID
	    {
		    get 
		    { 
			    return _BinaryID;
		    }
		
		    set 
		    { 
                if(_BinaryID != value)
                {  
			        _BinaryID = value;
                    PropertyHasChanged(clsBinaryFilesFields.BinaryID.ToString());
                }
            }
        }

        public byte[] FileData
        {
            get
            {
                return _FileData;
            }
     
            set
            {
                // For an array, != compares references. Assigning a new array with equal bytes
                // still reports a change, and editing the current array in place reports none.
                if (_FileData != value)
                {
                    _FileData = value;
                    PropertyHasChanged(clsBinaryFilesFields.FileData.ToString());
                }
            }
        }

        internal override void AddValidationRules()
        {
            ValidationRules.AddRules(new ValidateRuleNotNull(clsBinaryFilesFields.BinaryID.ToString(), "BinaryID"));
            ValidationRules.AddRules(new ValidateRuleNotNull(clsBinaryFilesFields.FileData.ToString(), "FileData"));

        }


    }
}
