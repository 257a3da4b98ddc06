/*
 * Static entry point that validates clsBinaryFiles objects before writing them and forwards each
 * call to one shared clsBinaryFilesSql instance. Insert and both Update overloads check IsValid
 * first and throw InvalidBusinessObjectException carrying the broken-rules text, so invalid
 * objects never reach the data layer. Reads, "next" queries and deletes skip validation and pass
 * straight through, turning enum field names into column-name strings. No method here accepts a
 * SqlCommand, so callers cannot group these calls into one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;

using WelroTra.BusinessLayer.DataLayer;

namespace WelroTra.BusinessLayer
{

	public static class clsBinaryFilesFactory
	{

		/// <summary>
		/// Created once when the class is first used and shared by every call on this factory.
		/// </summary>
		private static clsBinaryFilesSql _dataObject = new WelroTra.BusinessLayer.DataLayer.clsBinaryFilesSql();

		#region Insert Methods

		public static bool Insert(clsBinaryFiles businessObject)
		{
			try {
				// Validation runs before any database work, and a failure surfaces as
				// InvalidBusinessObjectException rather than a database error.
				if ((!businessObject.IsValid)) {
					throw new InvalidBusinessObjectException(businessObject.BrokenRulesList.ToString());
				}
				return _dataObject.Insert(businessObject);
			} catch (Exception ex) {
				throw ex;
			}
		}

		#endregion

		#region Update Methods

		/// <summary>
		/// Validates the object, then lets the caller's filter decide which rows UpdateByCommand
		/// changes instead of matching by key.
		/// </summary>
		public static bool Update(clsBinaryFiles businessObject, string SQLWhere)
		{
			try {
				if ((!businessObject.IsValid)) {
					throw new InvalidBusinessObjectException(businessObject.BrokenRulesList.ToString());
				}
				return _dataObject.UpdateByCommand(businessObject, SQLWhere);
			} catch (Exception ex) {
				throw ex;
			}
		}

		public static bool Update(clsBinaryFiles businessObject)
		{
			try {
				if ((!businessObject.IsValid)) {
					throw new InvalidBusinessObjectException(businessObject.BrokenRulesList.ToString());
				}
				return _dataObject.Update(businessObject);
			} catch (Exception ex) {
				throw ex;
			}
		}

		#endregion

		#region Get Methods

		/// <summary>
		/// Returns null, not an exception, when no row has the given key.
		/// </summary>
		public static clsBinaryFiles GetByPrimaryKey(clsBinaryFilesKeys keys)
		{
			try {
				return _dataObject.SelectByPrimaryKey(keys);
			} catch (Exception ex) {
				throw ex;
			}
		}

		public static List<clsBinaryFiles> GetAll()
		{
			try {
				return _dataObject.SelectAll();
			} catch (Exception ex) {
				throw ex;
			}
		}

		public static DataTable GetAllDT()
		{
			try {
				return _dataObject.SelectAllDT();
			} catch (Exception ex) {
				throw ex;
			}
		}

		/// <summary>
		/// The enum's ToString supplies the column name, so only declared field names can be
		/// requested.
		/// </summary>
		public static List<clsBinaryFiles> GetAllByField(clsBinaryFiles.clsBinaryFilesFields fieldName, object value)
		{
			try {
				return _dataObject.SelectByField(fieldName.ToString(), value);
			} catch (Exception ex) {
				throw ex;
			}
		}

		public static DataTable GetAllByFieldDT(clsBinaryFiles.clsBinaryFilesFields fieldName, object value)
		{
			try {
				return _dataObject.SelectByFieldDT(fieldName.ToString(), value);
			} catch (Exception ex) {
				throw ex;
			}
		}


		#endregion

		#region Max and Next Methods

		public static object Next(clsBinaryFiles.clsBinaryFilesFields fieldName)
		{
			try {
				// Passes an empty filter, so the query runs with no extra condition text.
				return _dataObject.NextByField(fieldName.ToString(), "");
			} catch (Exception ex) {
				throw ex;
			}
		}

		public static object Next(clsBinaryFiles.clsBinaryFilesFields fieldName, string SqlWhere)
		{
			try {
				return _dataObject.NextByField(fieldName.ToString(), SqlWhere);
			} catch (Exception ex) {
				throw ex;
			}
		}

		#endregion

		#region Special GetsByCommand Methods

		public static List<clsBinaryFiles> GetAllByCommand(string SQLWhere, string SQLSort)
		{
			try {
				return _dataObject.SelectByCommand(SQLWhere, SQLSort);
			} catch (Exception ex) {
				throw ex;
			}
		}
		/// <summary>
		/// Sends an empty sort string, so row order is whatever the procedure returns.
		/// </summary>
		public static List<clsBinaryFiles> GetAllByCommand(string SQLWhere)
		{
			try {
				return _dataObject.SelectByCommand(SQLWhere, "");
			} catch (Exception ex) {
				throw ex;
			}
		}

		public static DataTable GetAllByCommandDT(string SQLWhere, string SQLSort)
		{
			try {
				return _dataObject.SelectByCommandDT(SQLWhere, SQLSort);
			} catch (Exception ex) {
				throw ex;
			}
		}

		public static DataTable GetAllByCommandDT(string SQLWhere)
		{
			try {
				return _dataObject.SelectByCommandDT(SQLWhere, "");
			} catch (Exception ex) {
				throw ex;
			}
		}

		#endregion

		#region Delete Methods

		public static bool Delete(clsBinaryFilesKeys keys)
		{
			try {
				return _dataObject.Delete(keys);
			} catch (Exception ex) {
				throw ex;
			}
		}

		/// <summary>
		/// Deletes by filter string and returns false when no rows are reported as removed.
		/// </summary>
		public static bool Delete(string SQLWhere)
		{
			try {
				return _dataObject.DeleteByCommand(SQLWhere);
			} catch (Exception ex) {
				throw ex;
			}
		}

		/// <summary>
		/// Deletes every row whose named column matches the value.
		/// </summary>
		public static bool Delete(clsBinaryFiles.clsBinaryFilesFields fieldName, object value)
		{
			try {
				return _dataObject.DeleteByField(fieldName.ToString(), value);
			} catch (Exception ex) {
				throw ex;
			}
		}

		#endregion


	}

}
