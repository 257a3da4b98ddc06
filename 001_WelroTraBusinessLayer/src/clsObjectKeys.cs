/*
 * Immutable wrapper for clsObject's int ID, used as the key argument for reads and deletes.
 */
namespace WelroTra.BusinessLayer
{
    public class clsObjectKeys
    {
        private int _ID;

        public clsObjectKeys(int iD)
        {
            _ID = iD;
        }

        //Exposed properties of BusinessObject
        public int ID
	    {
		    get 
		    { 
			    return _ID;
		    }
	    }

    }
}
