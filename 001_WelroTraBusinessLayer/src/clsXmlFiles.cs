/*
 * Holds one XmlID/FileData record as a business object and declares its validation rules. Setters
 * report changes through PropertyHasChanged. clsXmlFilesFactory refuses to insert or update an
 * instance whose IsValid is false.
 */
using WelroTra.BusinessLayer.Validation;
using WelroTra.BusinessLayer.DataLayer;

namespace WelroTra.BusinessLayer {
    public class clsXmlFiles : BusinessObjectBase {
        #region Field Name Constants / Enums
        /// <summary>
        /// The factory sends these member names through ToString() as field names, so renaming a
        /// member changes the field that is queried or deleted.
        /// </summary>
        public enum clsXmlFilesFields {
            XmlID,
            FileData
        }
        #endregion Field Name Constants / Enums
        #region FieldAttributes
        private int _XmlID;
        private string _FileData;
        #endregion FieldAttributes
        #region Properties
        public int XmlID {
            get {
                return _XmlID;
            }
            set {
                // Assigning the current value raises no change notification.
                if (_XmlID != value) {
                    _XmlID = value;
                    PropertyHasChanged("XmlID");
                }
            }
        }
        public string FileData {
            get {
                return _FileData;
            }
            set {
                // String != compares text, not instances, so equal text is not a change.
                if (_FileData != value) {
                    _FileData = value;
                    PropertyHasChanged("FileData");
                }
            }
        }
        #endregion Properties
        #region Methods
        internal override void AddValidationRules() {
            this.ValidationRules.AddRules(new ValidateRuleNotNull("XmlID", "XmlID"));
            this.ValidationRules.AddRules(new ValidateRuleNotNull("FileData", "FileData"));
            this.ValidationRules.AddRules(new ValidateRuleStringMaxLength("FileData", "FileData", -1));
        }
        #endregion Methods
    }
}
