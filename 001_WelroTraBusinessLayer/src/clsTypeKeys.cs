/*
 * Immutable wrapper for clsType's byte ID, set once in the constructor.
 */
namespace WelroTra.BusinessLayer
{
    public class clsTypeKeys
    {
        private byte _ID;

        public clsTypeKeys(byte iD)
        {
            _ID = iD;
        }

        //Exposed properties of BusinessObject
        public byte ID
	    {
		    get 
		    { 
			    return _ID;
		    }
	    }

    }
}
