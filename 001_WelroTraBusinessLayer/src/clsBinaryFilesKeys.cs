/*
 * Immutable holder for the BinaryID key, set once by the constructor and exposed read-only.
 */
namespace WelroTra.BusinessLayer
{
    public class clsBinaryFilesKeys
    {
        private int _BinaryID;

        public clsBinaryFilesKeys(int binaryID)
        {
            _BinaryID = binaryID;
        }

        //Exposed properties of BusinessObject
        public int BinaryID
	    {
		    get 
		    { 
			    return _BinaryID;
		    }
	    }

    }
}
