using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using WelroTra.BusinessLayer.DataLayer;

namespace WelroTra.BusinessLayer
{
    /// <summary>
    /// This is the factory class for the XmlFiles object. 
    /// You must use this class when creating XmlFiles objects. 
    /// </summary>
    public static class clsXmlFilesFactory
    {
        /// <summary>
        /// One data object is shared by every call through this static factory, so all XmlFiles
        /// reads and writes go through the same instance.
        /// </summary>
        private static clsXmlFilesSql _dataObject = new clsXmlFilesSql();

        #region Insert

        /// <summary>
        /// Saves the XmlFiles
        /// </summary>
        /// <param name="businessObject"></param>
        /// <returns></returns>
        public static bool Insert(clsXmlFiles businessObject)
        {
            try
            {
                // Validation runs before any database work, so an XmlFiles record with broken
                // rules never reaches the data layer.
                if (!businessObject.IsValid)
                {
                    // The message is every broken rule description joined by new lines, from
                    // BrokenRulesList.ToString.
                    throw new BusinessLayer.InvalidBusinessObjectException(businessObject.BrokenRulesList.ToString());
                }
                return _dataObject.Insert(businessObject);
            }
            catch (Exception ex)
            {
                // Rethrowing with "throw ex" resets the stack trace to this method, so callers see
                // the fault as raised here.
                throw ex;
            }
        }

        #endregion Insert

        #region Update
        /// <summary>
        /// Updates the XmlFiles
        /// </summary>
        /// <param name="businessObject"></param>
        /// <param name="SQLWhere"></param>
        /// <returns></returns>
        public static bool Update(clsXmlFiles businessObject, string SQLWhere)
        {
            try
            {
                if (!businessObject.IsValid)
                {
                    throw new BusinessLayer.InvalidBusinessObjectException(businessObject.BrokenRulesList.ToString());
                }
                // SQLWhere is passed through as a condition string, so the caller decides which
                // rows take these values.
                return _dataObject.UpdateByCommand(businessObject, SQLWhere);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Updates the XmlFiles
        /// </summary>
        /// <param name="businessObject"></param>
        /// <returns></returns>
        public static bool Update(clsXmlFiles businessObject)
        {
            try
            {
                if (!businessObject.IsValid)
                {
                    throw new BusinessLayer.InvalidBusinessObjectException(businessObject.BrokenRulesList.ToString());
                }
                // Updates the row matching the object's own XmlID rather than a caller-supplied
                // condition.
                return _dataObject.Update(businessObject);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion Update

        #region SelectAll

        public static List<clsXmlFiles> GetAll()
        {
            try
            {
                return _dataObject.SelectAll();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns datatable of all XmlFiles
        /// </summary>
        /// <returns></returns>
        public static DataTable GetAllDT()
        {
            try
            {
                return _dataObject.SelectAllDT();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion SelectAll

        #region SelectByPrimaryKey

        /// <summary>
        /// Fetches an instance of the XmlFiles Object containing the data for the specified Value stored in the database.
        /// </summary>
        public static clsXmlFiles GetByPrimaryKey(clsXmlFilesKeys keys)
        {
            try
            {
                // Returns whatever the data layer gives for the keys; what it returns when no row
                // matches is decided there.
                return _dataObject.SelectByPrimaryKey(keys);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion SelectByPrimaryKey

        #region SelectByField

        /// <summary>
        /// Returns an generic list of objects for the specified field value
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static List<clsXmlFiles> GetAllByField(clsXmlFiles.clsXmlFilesFields fieldName, Object value)
        {
            try
            {
                // The enum name is passed as text, so XmlID and FileData must match the column
                // names exactly.
                return _dataObject.SelectByField(fieldName.ToString(), value);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns an datatable with all objects for the specified field value
        /// </summary>
        public static DataTable GetAllByFieldDT(clsXmlFiles.clsXmlFilesFields fieldName, Object value)
        {
            try
            {
                return _dataObject.SelectByFieldDT(fieldName.ToString(), value);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        ///  Returns the next incremental for an Int key
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static Object Next(clsXmlFiles.clsXmlFilesFields fieldName)
        {
            try
            {
                // An empty condition asks for the next key value across all rows.
                return _dataObject.NextByField(fieldName.ToString(), "");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        ///  Returns the next incremental for an Int key
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static Object Next(clsXmlFiles.clsXmlFilesFields fieldName, string SqlWhere)
        {
            try
            {
                // SqlWhere narrows the rows the next key is counted from; two callers asking at
                // the same time can be given the same value before either inserts.
                return _dataObject.NextByField(fieldName.ToString(), SqlWhere);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion SelectByField

        #region SelectByCommand

        /// <summary>
        /// Returns an generic list of objects sorted by the SQL passed in
        /// </summary>
        /// <param name="SQLWhere"></param>
        /// <returns></returns>
        public static List<clsXmlFiles> GetAllByCommand(string SQLWhere, string SQLSort)
        {
            try
            {
                return _dataObject.SelectByCommand(SQLWhere, SQLSort);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns an generic list of objects sorted by the SQL passed in
        /// </summary>
        public static List<clsXmlFiles> GetAllByCommand(string SQLWhere)
        {
            try
            {
                // An empty sort string leaves the row order to the data layer.
                return _dataObject.SelectByCommand(SQLWhere, "");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns an datatable with all objects sorted by the SQL passed in
        /// </summary>
        /// <param name="SQLWhere"></param>
        /// <returns></returns>
        public static DataTable GetAllByCommandDT(string SQLWhere, string SQLSort)
        {
            try
            {
                return _dataObject.SelectByCommandDT(SQLWhere, SQLSort);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns an datatable with all objects sorted by the SQL passed in
        /// </summary>
        /// <param name="SQLWhere"></param>
        /// <returns></returns>
        public static DataTable GetAllByCommandDT(string SQLWhere)
        {
            try
            {
                // An empty sort string leaves the row order to the data layer.
                return _dataObject.SelectByCommandDT(SQLWhere, "");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion SelectByCommand

        #region Delete

        /// <summary>
        ///  deletes the  data for the spec
        /// </summary>
        /// <param name="keys">primary key of the XmlFiles to be deleted from the database. </param>
        public static bool Delete(clsXmlFilesKeys keys)
        {
            try
            {
                return _dataObject.Delete(keys);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        ///  deletes the  data for the spec
        /// </summary>
        /// <param name="SQLWhere">condition selecting the XmlFiles to be deleted from the database. </param>
        public static bool Delete(string SQLWhere)
        {
            try
            {
                // SQLWhere selects the rows to delete, so a broad condition removes every row it
                // matches.
                return _dataObject.DeleteByCommand(SQLWhere);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Delete records for the specified field
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool Delete(clsXmlFiles.clsXmlFilesFields fieldName, Object value)
        {
            try
            {
                // The enum name is used as the column name, and every row whose field equals value
                // is deleted.
                return _dataObject.DeleteByField(fieldName.ToString(), value);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion Delete
    }
}
