/*
 * Business object for one stored file record: its ID, a long IDMaster, the file name, size and
 * modification text, a TypeID, the created and modified user and time, a TableState and Komaki.
 * Every setter compares the new value with the stored one. Only when they differ does it store the
 * value and pass the property's clsObjectFields name to PropertyHasChanged from the base class.
 * AddValidationRules registers rules through ValidationRules that name the same properties.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using WelroTra.BusinessLayer.Validation;

namespace WelroTra.BusinessLayer
{
    [Serializable()]
    public class clsObject : BusinessObjectBase  
    {

        /// <summary>
        /// Each member's name matches a property name. Its ToString() text is the name used in
        /// change notices and in validation rules, so a member and its property must stay in step.
        /// </summary>
        public enum clsObjectFields
        {
            ID,
			IDMaster,
			FileName,
			Size,
			TypeID,
			DateModifiedFile,
			CreatedUser,
			CreatedTime,
			ModifiedUser,
			ModifiedTime,
			TableState,
			Komaki
        }

        /// <summary>
        /// Backing fields start at their defaults until a setter runs: 0 for the numbers, null for
        /// the strings and the nullable types.
        /// </summary>
        private int _ID;
        private long _IDMaster;
        private string _FileName;
        private string _Size;
        /// <summary>
        /// TypeID, both user fields and TableState can hold no value. The lifted != in their
        /// setters treats two nulls as equal and a null against a number as different, so setting
        /// null on a field that is already null reports nothing.
        /// </summary>
        private byte? _TypeID;
        private string _DateModifiedFile;
        private short? _CreatedUser;
        private string _CreatedTime;
        private short? _ModifiedUser;
        private string _ModifiedTime;
        private byte? _TableState;
        private string _Komaki;

        public int ID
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
                    PropertyHasChanged(clsObjectFields.ID.ToString());
                }
            }
        }

        public long IDMaster
	    {
		    get 
		    { 
			    return _IDMaster;
		    }
		
		    set 
		    { 
                if(_IDMaster != value)
                {  
			        _IDMaster = value;
                    PropertyHasChanged(clsObjectFields.IDMaster.ToString());
                }
            }
        }

        public string FileName
	    {
		    get 
		    { 
			    return _FileName;
		    }
    		
		    set 
		    { 
                // String != compares contents, so assigning an equal but separate string reports
                // no change.
                if (_FileName != value)
                {
    			    _FileName = value;
                    PropertyHasChanged(clsObjectFields.FileName.ToString() );
                }
            }
        }

        public string Size
	    {
		    get 
		    { 
			    return _Size;
		    }
    		
		    set 
		    { 
                if (_Size != value)
                {
    			    _Size = value;
                    PropertyHasChanged(clsObjectFields.Size.ToString() );
                }
            }
        }

        public byte? TypeID
	    {
		    get 
		    { 
			    return _TypeID;
		    }
		
		    set 
		    { 
                if(_TypeID != value)
                {  
			        _TypeID = value;
                    PropertyHasChanged(clsObjectFields.TypeID.ToString());
                }
            }
        }

        public string DateModifiedFile
	    {
		    get 
		    { 
			    return _DateModifiedFile;
		    }
    		
		    set 
		    { 
                if (_DateModifiedFile != value)
                {
    			    _DateModifiedFile = value;
                    PropertyHasChanged(clsObjectFields.DateModifiedFile.ToString() );
                }
            }
        }

        public short? CreatedUser
	    {
		    get 
		    { 
			    return _CreatedUser;
		    }
		
		    set 
		    { 
                if(_CreatedUser != value)
                {  
			        _CreatedUser = value;
                    PropertyHasChanged(clsObjectFields.CreatedUser.ToString());
                }
            }
        }

        /// <summary>
        /// Times are kept as text. The rules below cap CreatedTime, ModifiedTime and
        /// DateModifiedFile at 16 characters.
        /// </summary>
        public string CreatedTime
	    {
		    get 
		    { 
			    return _CreatedTime;
		    }
    		
		    set 
		    { 
                if (_CreatedTime != value)
                {
    			    _CreatedTime = value;
                    PropertyHasChanged(clsObjectFields.CreatedTime.ToString() );
                }
            }
        }

        public short? ModifiedUser
	    {
		    get 
		    { 
			    return _ModifiedUser;
		    }
		
		    set 
		    { 
                if(_ModifiedUser != value)
                {  
			        _ModifiedUser = value;
                    PropertyHasChanged(clsObjectFields.ModifiedUser.ToString());
                }
            }
        }

        public string ModifiedTime
	    {
		    get 
		    { 
			    return _ModifiedTime;
		    }
    		
		    set 
		    { 
                if (_ModifiedTime != value)
                {
    			    _ModifiedTime = value;
                    PropertyHasChanged(clsObjectFields.ModifiedTime.ToString() );
                }
            }
        }

        public byte? TableState
	    {
		    get 
		    { 
			    return _TableState;
		    }
		
		    set 
		    { 
                if(_TableState != value)
                {  
			        _TableState = value;
                    PropertyHasChanged(clsObjectFields.TableState.ToString());
                }
            }
        }

        public string Komaki
	    {
		    get 
		    { 
			    return _Komaki;
		    }
    		
		    set 
		    { 
                if (_Komaki != value)
                {
    			    _Komaki = value;
                    PropertyHasChanged(clsObjectFields.Komaki.ToString() );
                }
            }
        }

        /// <summary>
        /// Only ID, IDMaster and the six string properties get rules. TypeID, CreatedUser,
        /// ModifiedUser and TableState have none.
        /// </summary>
        internal override void AddValidationRules()
        {
            ValidationRules.AddRules(new ValidateRuleNotNull(clsObjectFields.ID.ToString(), "ID"));
            ValidationRules.AddRules(new ValidateRuleNotNull(clsObjectFields.IDMaster.ToString(), "IDMaster"));
            // A length of -1 turns the check off, so FileName accepts a string of any length.
            ValidationRules.AddRules(new ValidateRuleStringMaxLength(clsObjectFields.FileName.ToString(), "FileName", -1));
            // Example: a 51-character Size fails this rule, while a null or empty Size passes,
            // because the max-length rule skips both.
            ValidationRules.AddRules(new ValidateRuleStringMaxLength(clsObjectFields.Size.ToString(), "Size", 50));
            ValidationRules.AddRules(new ValidateRuleStringMaxLength(clsObjectFields.DateModifiedFile.ToString(), "DateModifiedFile", 16));
            ValidationRules.AddRules(new ValidateRuleStringMaxLength(clsObjectFields.CreatedTime.ToString(), "CreatedTime", 16));
            ValidationRules.AddRules(new ValidateRuleStringMaxLength(clsObjectFields.ModifiedTime.ToString(), "ModifiedTime", 16));
            ValidationRules.AddRules(new ValidateRuleStringMaxLength(clsObjectFields.Komaki.ToString(), "Komaki", 50));

        }


    }
}
