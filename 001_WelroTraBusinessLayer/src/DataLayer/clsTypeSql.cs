/*
 * Maps rows of the types table (a byte ID and a name) to clsType objects and back by calling one
 * stored procedure per method. Insert, the updates and the deletes each run inside their own
 * transaction. That transaction commits on success, or rolls back and rethrows on failure, and the
 * method reports whether ExecuteNonQuery counted any rows. The list reads send the reader to
 * PopulateObjectsFromReader, which fills one clsType per row through
 * PopulateBusinessObjectFromReader, while the DT variants load the same result set into a
 * DataTable. All methods share the inherited MainConnection, opening it and closing it in finally,
 * so one call must finish before the next starts on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using WelroTra.BusinessLayer;

namespace WelroTra.BusinessLayer.DataLayer
{

	/// <summary>
	/// Data access for file types through the dbo.Type_* stored procedures. Every method opens
	/// and closes MainConnection itself.
	/// </summary>
	internal class clsTypeSql : DataLayerBase
	{

		#region CTORS

		public clsTypeSql()
		{
		}

		#endregion

		#region Insert Methods

		public bool Insert(clsType businessObject)
		{
			int NumberOfRecordsAffected = 0;
			SqlCommand sqlCommand = new SqlCommand();
			MainConnection.Open();
			// The command needs both the transaction and the connection set, because SqlCommand
			// refuses to run on a connection with a pending local transaction unless that
			// transaction is assigned to it.
			SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
			sqlCommand.Transaction = mySqlTransaction;
			sqlCommand.Connection = MainConnection;

			sqlCommand.CommandText = "dbo.[Type_Insert]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				// TinyInt holds 0 to 255, matching the GetByte read in
				// PopulateBusinessObjectFromReader.
				sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.TinyInt, 1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.ID));
				// The name goes through ReplaceInvalidCharachters before it is sent, and the size
				// of 50 caps what is sent for this NVarChar input at 50 characters.
				sqlCommand.Parameters.Add(new SqlParameter("@Name", SqlDbType.NVarChar, 50, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, ReplaceInvalidCharachters(businessObject.Name)));
				NumberOfRecordsAffected = sqlCommand.ExecuteNonQuery();
				sqlCommand.Transaction.Commit();
			} catch (Exception ex) {
				// Rolling back undoes whatever the procedure changed before the exception reaches
				// the caller; finally still closes the connection and disposes the command.
				sqlCommand.Transaction.Rollback();
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}

			// True means at least one row was counted. With SET NOCOUNT ON in the procedure,
			// ExecuteNonQuery returns -1, and that also reads as true.
			return NumberOfRecordsAffected != 0;
		}

		#endregion

		#region Update Methods

		/// <summary>
		/// Same parameters and transaction pattern as Insert; which row changes is decided inside
		/// dbo.Type_Update.
		/// </summary>
		public bool Update(clsType businessObject)
		{
			int NumberOfRecordsAffected = 0;
			SqlCommand sqlCommand = new SqlCommand();
			MainConnection.Open();
			SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
			sqlCommand.Transaction = mySqlTransaction;
			sqlCommand.Connection = MainConnection;

			sqlCommand.CommandText = "dbo.[Type_Update]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.TinyInt, 1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.ID));
				sqlCommand.Parameters.Add(new SqlParameter("@Name", SqlDbType.NVarChar, 50, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, ReplaceInvalidCharachters(businessObject.Name)));
				NumberOfRecordsAffected = sqlCommand.ExecuteNonQuery();
				sqlCommand.Transaction.Commit();
			} catch (Exception ex) {
				sqlCommand.Transaction.Rollback();
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}

			return NumberOfRecordsAffected != 0;
		}

		public bool UpdateByCommand(clsType businessObject, string @where)
		{
			int NumberOfRecordsAffected = 0;
			SqlCommand sqlCommand = new SqlCommand();
			MainConnection.Open();
			SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
			sqlCommand.Transaction = mySqlTransaction;
			sqlCommand.Connection = MainConnection;

			sqlCommand.CommandText = "dbo.[Type_UpdateByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.TinyInt, 1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.ID));
				sqlCommand.Parameters.Add(new SqlParameter("@Name", SqlDbType.NVarChar, 50, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, ReplaceInvalidCharachters(businessObject.Name)));
				// The where text is passed unchanged, unlike Name, and its type is inferred as
				// NVarChar. A null where leaves the parameter without a value, so the procedure
				// sees it as not supplied.
				sqlCommand.Parameters.Add(new SqlParameter("@Where", @where));
				NumberOfRecordsAffected = sqlCommand.ExecuteNonQuery();
				sqlCommand.Transaction.Commit();
			} catch (Exception ex) {
				sqlCommand.Transaction.Rollback();
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}

			return NumberOfRecordsAffected != 0;
		}

		#endregion

		#region Select Methods

		/// <summary>
		/// Returns null when no row matches, and only the first row is read.
		/// </summary>
		public clsType SelectByPrimaryKey(clsTypeKeys keys)
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[Type_SelectByPrimaryKey]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				// The parameter is added before Open, so a failure here leaves the connection
				// unopened; Close in finally does nothing on a closed connection.
				sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.TinyInt, 1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, keys.ID));

				MainConnection.Open();

				IDataReader reader = sqlCommand.ExecuteReader();

				// Only the first row is read, and any further rows the procedure returns are
				// ignored.
				if ((reader.Read())) {
					clsType businessObject = new clsType();
					PopulateBusinessObjectFromReader(businessObject, reader);
					reader.Close();
					return businessObject;
				}

				return null;
			} catch (Exception ex) {
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}
		}

		/// <summary>
		/// Returns an empty list, not null, when the procedure yields no rows.
		/// </summary>
		public List<clsType> SelectAll()
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[Type_SelectAll]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				MainConnection.Open();

				IDataReader reader = sqlCommand.ExecuteReader();

				// PopulateObjectsFromReader reads every row into the list and closes the reader
				// before finally closes the connection. The list therefore stays usable after the
				// call.
				return PopulateObjectsFromReader(reader);
			} catch (Exception ex) {
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}
		}

		public DataTable SelectAllDT()
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[Type_SelectAll]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				MainConnection.Open();

				DataTable dt = new DataTable();
				// Load reads all rows into the table before the connection closes, so the table is
				// complete on return. Its columns follow the procedure's result set, not clsType.
				dt.Load(sqlCommand.ExecuteReader());

				return dt;
			} catch (Exception ex) {
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}
		}

		/// <summary>
		/// The field name is sent as given. The procedure decides which column it selects on.
		/// </summary>
		public List<clsType> SelectByField(string fieldName, object value)
		{
			SqlCommand sqlCommand = new SqlCommand();

			sqlCommand.CommandText = "dbo.[Type_SelectByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				// The SQL type of @Value is inferred from the runtime type of value: an int 3 is
				// sent as Int, while a string is first passed through ReplaceInvalidCharachters
				// and then sent as NVarChar. A null value leaves the parameter unsupplied.
				sqlCommand.Parameters.Add(new SqlParameter("@Value", value is string ? ReplaceInvalidCharachters((string)value) : value));

				MainConnection.Open();

				IDataReader reader = sqlCommand.ExecuteReader();

				return PopulateObjectsFromReader(reader);
			} catch (Exception ex) {
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}
		}

		public DataTable SelectByFieldDT(string fieldName, object value)
		{
			SqlCommand sqlCommand = new SqlCommand();

			sqlCommand.CommandText = "dbo.[Type_SelectByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				// Same parameter handling as SelectByField; only the result shape differs.
				sqlCommand.Parameters.Add(new SqlParameter("@Value", value is string ? ReplaceInvalidCharachters((string)value) : value));

				MainConnection.Open();

				DataTable dt = new DataTable();
				dt.Load(sqlCommand.ExecuteReader());

				return dt;
			} catch (Exception ex) {
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}
		}

		#endregion

		#region Delete Methods

		/// <summary>
		/// Deletes by key inside a transaction and returns false when the count is 0, meaning no
		/// row had that ID.
		/// </summary>
		public bool Delete(clsTypeKeys keys)
		{
			int NumberOfRecordsAffected = 0;
			SqlCommand sqlCommand = new SqlCommand();
			MainConnection.Open();
			SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
			sqlCommand.Transaction = mySqlTransaction;
			sqlCommand.Connection = MainConnection;

			sqlCommand.CommandText = "dbo.[Type_DeleteByPrimaryKey]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.TinyInt, 1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, keys.ID));
				NumberOfRecordsAffected = sqlCommand.ExecuteNonQuery();
				sqlCommand.Transaction.Commit();
			} catch (Exception ex) {
				sqlCommand.Transaction.Rollback();
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}

			return NumberOfRecordsAffected != 0;
		}

		public bool DeleteByField(string fieldName, object value)
		{
			int NumberOfRecordsAffected = 0;
			SqlCommand sqlCommand = new SqlCommand();
			MainConnection.Open();
			SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
			sqlCommand.Transaction = mySqlTransaction;
			sqlCommand.Connection = MainConnection;

			sqlCommand.CommandText = "dbo.[Type_DeleteByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				// Strings are passed through ReplaceInvalidCharachters here as in SelectByField,
				// so a delete matches the same rows a select with the same arguments would.
				sqlCommand.Parameters.Add(new SqlParameter("@Value", value is string ? ReplaceInvalidCharachters((string)value) : value));
				NumberOfRecordsAffected = sqlCommand.ExecuteNonQuery();
				sqlCommand.Transaction.Commit();
			} catch (Exception ex) {
				sqlCommand.Transaction.Rollback();
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}

			return NumberOfRecordsAffected != 0;
		}

		#endregion

		#region Max and Next Methods

		/// <summary>
		/// Returns ExecuteScalar's result as is.
		/// </summary>
		public object NextByField(string fieldName, string SqlWhere)
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[Type_NextByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				sqlCommand.Parameters.Add(new SqlParameter("@Where", SqlWhere));

				MainConnection.Open();

				// ExecuteScalar gives the first column of the first row. It returns null when the
				// procedure returns no rows and DBNull.Value when that cell is NULL, so callers
				// must handle both.
				return sqlCommand.ExecuteScalar();
			} catch (Exception ex) {
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}
		}

		#endregion

		#region Special DeleteByCommand and SelectByCommand Methods

		public bool DeleteByCommand(string @where)
		{
			int NumberOfRecordsAffected = 0;
			SqlCommand sqlCommand = new SqlCommand();
			MainConnection.Open();
			SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
			sqlCommand.Transaction = mySqlTransaction;
			sqlCommand.Connection = MainConnection;

			sqlCommand.CommandText = "dbo.[Type_DeleteByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				// As in UpdateByCommand, the where text is sent unchanged and a null value is
				// treated as not supplied.
				sqlCommand.Parameters.Add(new SqlParameter("@Where", @where));
				NumberOfRecordsAffected = sqlCommand.ExecuteNonQuery();
				sqlCommand.Transaction.Commit();
			} catch (Exception ex) {
				sqlCommand.Transaction.Rollback();
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}

			return NumberOfRecordsAffected != 0;
		}

		public List<clsType> SelectByCommand(string SQLWhere, string SQLSort)
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[Type_SelectByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@Where", SQLWhere));
				// The sort text, like the where text, is sent unchanged for the procedure to use.
				sqlCommand.Parameters.Add(new SqlParameter("@SQLSort", SQLSort));

				MainConnection.Open();

				IDataReader reader = sqlCommand.ExecuteReader();

				return PopulateObjectsFromReader(reader);
			} catch (Exception ex) {
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}
		}

		public DataTable SelectByCommandDT(string SQLWhere, string SQLSort)
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[Type_SelectByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@Where", SQLWhere));
				sqlCommand.Parameters.Add(new SqlParameter("@SQLSort", SQLSort));

				MainConnection.Open();

				DataTable dt = new DataTable();
				// Load consumes the whole reader here, as in SelectAllDT, before finally closes
				// the connection.
				dt.Load(sqlCommand.ExecuteReader());

				return dt;
			} catch (Exception ex) {
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}
		}

		#endregion

		#region Populate Methods

		/// <summary>
		/// Columns are found by the names of the clsTypeFields members ID and Name. GetOrdinal
		/// throws if the result set lacks either column, GetByte needs a tinyint column, and
		/// GetString throws on a NULL name.
		/// </summary>
		internal void PopulateBusinessObjectFromReader(clsType businessObject, IDataReader dataReader)
		{
			businessObject.ID = dataReader.GetByte(dataReader.GetOrdinal(clsType.clsTypeFields.ID.ToString()));
			businessObject.Name = dataReader.GetString(dataReader.GetOrdinal(clsType.clsTypeFields.Name.ToString()));
		}

		internal List<clsType> PopulateObjectsFromReader(IDataReader dataReader)
		{
			var result = new List<clsType>();

			// Each Read moves to the next row and fills a fresh clsType. No rows gives an empty
			// list.
			while ((dataReader.Read())) {
				clsType businessObject = new clsType();
				PopulateBusinessObjectFromReader(businessObject, dataReader);
				result.Add(businessObject);
			}

			// The reader is closed here, so callers only need to close the connection afterwards.
			dataReader.Close();

			return result;
		}

		#endregion

	}

}
