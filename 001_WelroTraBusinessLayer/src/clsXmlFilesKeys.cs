/*
 * Immutable holder for an int XmlID key, set once in the constructor and read-only afterwards.
 */
namespace WelroTra.BusinessLayer
{
    public class clsXmlFilesKeys
    {
        private int _XmlID;

        public clsXmlFilesKeys(int xmlID)
        {
            _XmlID = xmlID;
        }

        //Exposed properties of BusinessObject
        public int XmlID
	    {
		    get 
		    { 
			    return _XmlID;
		    }
	    }

    }
}
