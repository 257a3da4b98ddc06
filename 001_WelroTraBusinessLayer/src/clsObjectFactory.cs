/*
 * Static entry point for clsObject records that forwards each call to one shared clsObjectSql
 * instance held in a static field. Insert and both Update overloads first check
 * businessObject.IsValid. When it is false they throw InvalidBusinessObjectException with the text
 * of BrokenRulesList, so nothing reaches the data layer. The read and delete methods skip
 * validation and pass field names as clsObjectFields text; the DT variants return a DataTable
 * instead of a list. Every method catches any exception and throws it again, so callers receive
 * the same exception object.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

using WelroTra.BusinessLayer.DataLayer;

namespace WelroTra.BusinessLayer
{
    public static class clsObjectFactory
    {   
        /// <summary>
        /// Created once, when the class is first used, and shared by all methods and callers. The
        /// class keeps no other state.
        /// </summary>
        static  WelroTra.BusinessLayer.DataLayer.clsObjectSql _dataObject = new clsObjectSql() ;

        /// <summary>
        /// A null businessObject makes the IsValid check throw NullReferenceException, which is
        /// then thrown on to the caller.
        /// </summary>
        public static bool Insert(clsObject businessObject)
        {
            try
            {
                //validate the object
                if(!businessObject.IsValid)
                {
                    throw new InvalidBusinessObjectException(businessObject.BrokenRulesList.ToString());
                }

                //call insert                
                return _dataObject.Insert(businessObject);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// SQLWhere is passed unchanged to UpdateByCommand, together with the object after it is
        /// validated.
        /// </summary>
        public static  bool Update(clsObject businessObject, string SQLWhere)
        {
            try
            {
                //validate the object
                if (!businessObject.IsValid)
                {
                    throw new InvalidBusinessObjectException(businessObject.BrokenRulesList.ToString());
                }

                //call update
                return _dataObject.UpdateByCommand(businessObject, SQLWhere);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same validation as Insert, then Update on the data object, with no condition text.
        /// </summary>
        public static bool Update(clsObject businessObject)
        {
            try
            {
                //validate the object
                if (!businessObject.IsValid)
                {
                    throw new InvalidBusinessObjectException(businessObject.BrokenRulesList.ToString());
                }

                //call update
                return _dataObject.Update(businessObject);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// No validation on reads. What comes back for a missing key is left to SelectByPrimaryKey.
        /// </summary>
        public static clsObject GetByPrimaryKey(clsObjectKeys keys)
        {
            try
            {
                return _dataObject.SelectByPrimaryKey(keys);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static List<clsObject> GetAll()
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

        /// <summary>
        /// fieldName is turned into its enum member name before SelectByField receives it with the
        /// value. For example, clsObjectFields.FileName becomes "FileName".
        /// </summary>
        public static List<clsObject> GetAllByField(clsObject.clsObjectFields fieldName, object value)
        {
            try
            {
                return _dataObject.SelectByField(fieldName.ToString(), value);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static DataTable GetAllByFieldDT(clsObject.clsObjectFields fieldName, object value)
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
        /// Passes an empty condition to NextByField, so it behaves the same as Next(fieldName, "").
        /// </summary>
        public static object Next(clsObject.clsObjectFields fieldName)
        {
            try
            {
                return _dataObject.NextByField(fieldName.ToString(), "");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        public static object Next(clsObject.clsObjectFields fieldName, string SqlWhere)
        {
            try
            {
                return _dataObject.NextByField(fieldName.ToString(), SqlWhere);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        public static List<clsObject> GetAllByCommand(string SQLWhere, string SQLSort)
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
        /// Same as GetAllByCommand(SQLWhere, ""): an empty sort text goes to SelectByCommand.
        /// </summary>
        public static List<clsObject> GetAllByCommand(string SQLWhere)
        {
            try
            {                
                return _dataObject.SelectByCommand(SQLWhere, "");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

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
        /// DataTable form of GetAllByCommand(SQLWhere), again with an empty sort text.
        /// </summary>
        public static DataTable GetAllByCommandDT(string SQLWhere)
        {
            try
            {
                return _dataObject.SelectByCommandDT(SQLWhere, "");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The three Delete overloads take a primary key, a condition text, or a field name with a
        /// value. None of them validates anything first.
        /// </summary>
        public static bool Delete(clsObjectKeys keys)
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


        public static bool Delete(string SQLWhere)
        {
            try
            {
                return _dataObject.DeleteByCommand(SQLWhere);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// DeleteByField receives the enum member name as text, along with the value.
        /// </summary>
        public static bool Delete(clsObject.clsObjectFields fieldName, object value)
        {
            try
            {
                return _dataObject.DeleteByField(fieldName.ToString(), value);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
