/*
 * Reads and writes rows of file contents, each an integer BinaryID with a FileData byte array, by
 * calling stored procedures on the MainConnection inherited from DataLayerBase. Unless a caller
 * hands in its own command, a method builds a fresh SqlCommand, binds its parameters, opens the
 * connection, runs the procedure and closes the connection in a finally block. Because opening an
 * already open connection throws, calls on one instance must not overlap. Rows come back either as
 * clsBinaryFiles objects, mapped column by column in PopulateBusinessObjectFromReader, or as a
 * DataTable from the methods ending in DT. Writes run in a SqlTransaction that is committed on
 * success and rolled back on any exception, unless the caller supplied the command and so owns the
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using WelroTra.BusinessLayer;

namespace WelroTra.BusinessLayer.DataLayer
{

	/// <summary>
	/// Data access for file contents through the dbo.BinaryFiles_* stored procedures. Insert and
	/// Update take an optional SqlCommand, so clsReminderFactory can write the contents in the
	/// transaction of their object row; the other methods open and close MainConnection themselves.
	/// </summary>
	internal class clsBinaryFilesSql : DataLayerBase
	{

		#region CTORS

		public clsBinaryFilesSql()
		{
		}

		#endregion

		#region Insert Methods

		public bool Insert(clsBinaryFiles businessObject)
		{
			try {
				// Passing null makes the two-argument overload open MainConnection and start its
				// own transaction, then commit it and close the connection itself.
				return Insert(businessObject, null);
			} catch (Exception ex) {
				throw ex;
			}
		}

		public bool Insert(clsBinaryFiles businessObject, SqlCommand sqlCommand)
		{
			int NumberOfRecordsAffected = 0;
			// True only when this call created the command; it decides whether commit, rollback,
			// Close and Dispose happen here or are left to the caller who owns the transaction.
			bool iManageConnection = false;

			if ((sqlCommand == null)) {
				sqlCommand = new SqlCommand();
				MainConnection.Open();
				SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
				sqlCommand.Transaction = mySqlTransaction;
				sqlCommand.Connection = MainConnection;
				iManageConnection = true;
			}
			else {
				// A command handed in has already run another procedure, so its old parameters are
				// removed before this one's are added; its connection, transaction and disposal
				// stay with the caller.
				sqlCommand.Parameters.Clear();
			}

			sqlCommand.CommandText = "dbo.[BinaryFiles_Insert]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				// Of the long SqlParameter constructor, only name, type, size, direction and value
				// matter for a stored procedure call; the empty source column and the Proposed row
				// version are used only by a DataAdapter.
				sqlCommand.Parameters.Add(new SqlParameter("@BinaryID", SqlDbType.Int, 4, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.BinaryID));
				// A size of -1 with VarBinary binds the parameter as varbinary(max), so the whole
				// byte array is sent whatever its length.
				sqlCommand.Parameters.Add(new SqlParameter("@FileData", SqlDbType.VarBinary, -1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.FileData));
				NumberOfRecordsAffected = sqlCommand.ExecuteNonQuery();
				// Commit happens here only for an owned transaction; with a caller's command the
				// row stays uncommitted until the caller commits.
				if ((iManageConnection)) sqlCommand.Transaction.Commit();
			} catch (Exception ex) {
				// On failure an owned transaction is rolled back before the exception goes up; a
				// caller's transaction is left for the caller to roll back.
				if ((iManageConnection)) sqlCommand.Transaction.Rollback();
				throw ex;
			} finally {
				if ((iManageConnection)) {
					MainConnection.Close();
					sqlCommand.Dispose();
				}
			}

			// ExecuteNonQuery gives the rows the procedure changed, so 1 returns true and 0
			// returns false; -1, which it reports when the procedure turns row counting off, also
			// returns true.
			return NumberOfRecordsAffected != 0;
		}

		#endregion

		#region Update Methods

		public bool Update(clsBinaryFiles businessObject)
		{
			try {
				return Update(businessObject, null);
			} catch (Exception ex) {
				throw ex;
			}
		}

		public bool Update(clsBinaryFiles businessObject, SqlCommand sqlCommand)
		{
			int NumberOfRecordsAffected = 0;
			bool iManageConnection = false;

			// Same ownership rule as Insert: a null command means this call opens, commits and
			// closes, and otherwise it runs inside the caller's transaction.
			if ((sqlCommand == null)) {
				sqlCommand = new SqlCommand();
				MainConnection.Open();
				SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
				sqlCommand.Transaction = mySqlTransaction;
				sqlCommand.Connection = MainConnection;
				iManageConnection = true;
			}
			else {
				sqlCommand.Parameters.Clear();
			}

			sqlCommand.CommandText = "dbo.[BinaryFiles_Update]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@BinaryID", SqlDbType.Int, 4, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.BinaryID));
				sqlCommand.Parameters.Add(new SqlParameter("@FileData", SqlDbType.VarBinary, -1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.FileData));
				NumberOfRecordsAffected = sqlCommand.ExecuteNonQuery();
				if ((iManageConnection)) sqlCommand.Transaction.Commit();
			} catch (Exception ex) {
				if ((iManageConnection)) sqlCommand.Transaction.Rollback();
				throw ex;
			} finally {
				if ((iManageConnection)) {
					MainConnection.Close();
					sqlCommand.Dispose();
				}
			}

			return NumberOfRecordsAffected != 0;
		}

		public bool UpdateByCommand(clsBinaryFiles businessObject, string @where)
		{
			int NumberOfRecordsAffected = 0;
			SqlCommand sqlCommand = new SqlCommand();
			// Unlike Update, this method always owns its connection and transaction, so it cannot
			// join a caller's transaction.
			MainConnection.Open();
			SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
			sqlCommand.Transaction = mySqlTransaction;
			sqlCommand.Connection = MainConnection;

			sqlCommand.CommandText = "dbo.[BinaryFiles_UpdateByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@BinaryID", SqlDbType.Int, 4, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.BinaryID));
				sqlCommand.Parameters.Add(new SqlParameter("@FileData", SqlDbType.VarBinary, -1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.FileData));
				// The where text goes to the procedure as a plain string parameter next to the
				// row's values; which rows it picks is decided inside the procedure.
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
		public clsBinaryFiles SelectByPrimaryKey(clsBinaryFilesKeys keys)
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[BinaryFiles_SelectByPrimaryKey]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@BinaryID", SqlDbType.Int, 4, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, keys.BinaryID));

				MainConnection.Open();

				IDataReader reader = sqlCommand.ExecuteReader();

				if ((reader.Read())) {
					clsBinaryFiles businessObject = new clsBinaryFiles();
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

		public List<clsBinaryFiles> SelectAll()
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[BinaryFiles_SelectAll]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				MainConnection.Open();

				IDataReader reader = sqlCommand.ExecuteReader();

				// PopulateObjectsFromReader reads every row and closes the reader before the
				// finally block closes the connection; a query with no rows gives an empty list,
				// not null.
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
			sqlCommand.CommandText = "dbo.[BinaryFiles_SelectAll]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				MainConnection.Open();

				DataTable dt = new DataTable();
				// DataTable.Load copies the whole result into memory, so the table stays usable
				// after the finally block closes the connection.
				dt.Load(sqlCommand.ExecuteReader());

				return dt;
			} catch (Exception ex) {
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}
		}

		public List<clsBinaryFiles> SelectByField(string fieldName, object value)
		{
			SqlCommand sqlCommand = new SqlCommand();

			sqlCommand.CommandText = "dbo.[BinaryFiles_SelectByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				// The value is bound with no type or size, so SqlClient infers the SQL type from
				// its .NET type; which column is matched depends on how the procedure uses
				// @FieldName.
				sqlCommand.Parameters.Add(new SqlParameter("@Value", value));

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

			sqlCommand.CommandText = "dbo.[BinaryFiles_SelectByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				sqlCommand.Parameters.Add(new SqlParameter("@Value", value));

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

		public bool Delete(clsBinaryFilesKeys keys)
		{
			int NumberOfRecordsAffected = 0;
			SqlCommand sqlCommand = new SqlCommand();
			MainConnection.Open();
			SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
			sqlCommand.Transaction = mySqlTransaction;
			sqlCommand.Connection = MainConnection;

			sqlCommand.CommandText = "dbo.[BinaryFiles_DeleteByPrimaryKey]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@BinaryID", SqlDbType.Int, 4, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, keys.BinaryID));
				NumberOfRecordsAffected = sqlCommand.ExecuteNonQuery();
				// The delete is committed at once, so the row is already gone when the method
				// returns true.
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

			// All rows the procedure matches by field and value are removed in one transaction, so
			// a failure part way rolls back every one of them.
			sqlCommand.CommandText = "dbo.[BinaryFiles_DeleteByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				sqlCommand.Parameters.Add(new SqlParameter("@Value", value));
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
			sqlCommand.CommandText = "dbo.[BinaryFiles_NextByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				sqlCommand.Parameters.Add(new SqlParameter("@Where", SqlWhere));

				MainConnection.Open();

				// ExecuteScalar gives the first column of the first row, null when the procedure
				// returns no rows and DBNull.Value when that cell is NULL, so callers must check
				// for both before casting.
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

			sqlCommand.CommandText = "dbo.[BinaryFiles_DeleteByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				// Every row the procedure matches with the where text is deleted in one owned
				// transaction; true means the reported count was non-zero.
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

		public List<clsBinaryFiles> SelectByCommand(string SQLWhere, string SQLSort)
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[BinaryFiles_SelectByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@Where", SQLWhere));
				// Filter and sort order are both passed as strings and applied by the procedure;
				// when nothing matches, the result is an empty list.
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
			sqlCommand.CommandText = "dbo.[BinaryFiles_SelectByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@Where", SQLWhere));
				sqlCommand.Parameters.Add(new SqlParameter("@SQLSort", SQLSort));

				MainConnection.Open();

				DataTable dt = new DataTable();
				// Same query as SelectByCommand, but the table's columns follow the procedure's
				// result set rather than clsBinaryFiles.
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

		internal void PopulateBusinessObjectFromReader(clsBinaryFiles businessObject, IDataReader dataReader)
		{
			// Columns are found by name through the clsBinaryFilesFields enum's ToString, so a
			// column renamed in the procedure's result makes GetOrdinal throw
			// IndexOutOfRangeException.
			businessObject.BinaryID = dataReader.GetInt32(dataReader.GetOrdinal(clsBinaryFiles.clsBinaryFilesFields.BinaryID.ToString()));
			// GetValue returns DBNull.Value for a NULL cell, and the cast to byte[] then throws
			// InvalidCastException, so every row must carry file data.
			businessObject.FileData = (byte[])dataReader.GetValue(dataReader.GetOrdinal(clsBinaryFiles.clsBinaryFilesFields.FileData.ToString()));
		}

		internal List<clsBinaryFiles> PopulateObjectsFromReader(IDataReader dataReader)
		{
			var result = new List<clsBinaryFiles>();

			// Each row gets a new clsBinaryFiles, so the list holds one independent object per
			// row, in the order the procedure returns them.
			while ((dataReader.Read())) {
				clsBinaryFiles businessObject = new clsBinaryFiles();
				PopulateBusinessObjectFromReader(businessObject, dataReader);
				result.Add(businessObject);
			}

			// Closing the reader here ends the result set before the caller's finally block closes
			// MainConnection.
			dataReader.Close();

			return result;
		}

		#endregion

	}

}
