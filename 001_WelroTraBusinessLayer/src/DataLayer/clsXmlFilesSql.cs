/*
 * Maps clsXmlFiles objects to the XmlFiles table through dbo.XmlFiles_* stored procedures for
 * insert, update, lookup by key, by field or by a caller-supplied filter, delete, and a scalar
 * "next" query. Most operations come in pairs. The overload without a SqlCommand passes null, and
 * the worker then opens the inherited MainConnection, starts its own transaction, and ends it
 * itself. When a caller passes a SqlCommand, the worker only clears and reuses it, so several
 * calls can share the caller's connection and transaction. Rows come back through
 * PopulateObjectsFromReader, which builds each object with PopulateBusinessObjectFromReader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using WelroTra.BusinessLayer;

namespace WelroTra.BusinessLayer.DataLayer
{

	/// <summary>
	/// Holds no state of its own; every method works on the MainConnection it inherits from
	/// DataLayerBase.
	/// </summary>
	internal class clsXmlFilesSql : DataLayerBase
	{

		#region CTORS

		public clsXmlFilesSql()
		{
		}

		#endregion

		#region Insert Methods

		/// <summary>
		/// Passes a null command, so Inserts runs the insert in a transaction it opens, commits and
		/// closes itself.
		/// </summary>
		public bool Insert(clsXmlFiles businessObject)
		{
			try {
				return Inserts(businessObject, null);
			} catch (Exception ex) {
				throw ex;
			}
		}

		public bool Insert(clsXmlFiles businessObject, SqlCommand sqlCommand)
		{
			try {
				return Inserts(businessObject, sqlCommand);
			} catch (Exception ex) {
				throw ex;
			}
		}

		/// <summary>
		/// Runs XmlFiles_Insert with the object's XmlID and FileData and returns true when the
		/// procedure reports a nonzero row count.
		/// </summary>
		public bool Inserts(clsXmlFiles businessObject, SqlCommand sqlCommand)
		{
			int NumberOfRecordsAffected = 0;
			bool iManageConnection = false;

			// A null command means this call owns the connection. It opens MainConnection, begins
			// a transaction, and sets iManageConnection so that commit, rollback, close and
			// dispose happen only here. Because Open is called on the shared connection, it must
			// not already be open.
			if ((sqlCommand == null)) {
				sqlCommand = new SqlCommand();
				MainConnection.Open();
				SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
				sqlCommand.Transaction = mySqlTransaction;
				sqlCommand.Connection = MainConnection;
				iManageConnection = true;
			}
			else {
				// A reused command may still carry parameters from an earlier call on it; clearing
				// them keeps the procedure from receiving stale or duplicate names.
				sqlCommand.Parameters.Clear();
			}

			sqlCommand.CommandText = "dbo.[XmlFiles_Insert]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				// The Int size of 4 is bytes. The source column "" and DataRowVersion.Proposed
				// only matter to a DataAdapter; the value is passed directly.
				sqlCommand.Parameters.Add(new SqlParameter("@XmlID", SqlDbType.Int, 4, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.XmlID));
				// A size of -1 lets the XML value be of unlimited length.
				sqlCommand.Parameters.Add(new SqlParameter("@FileData", SqlDbType.Xml, -1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.FileData));
				NumberOfRecordsAffected = sqlCommand.ExecuteNonQuery();
				// Commits only a transaction this method started; with a caller's command, the
				// caller decides when to commit.
				if ((iManageConnection)) sqlCommand.Transaction.Commit();
			} catch (Exception ex) {
				// Rolls back only its own transaction before rethrowing, so a failed insert leaves
				// nothing behind. A caller-owned transaction is left for the caller to roll back.
				if ((iManageConnection)) sqlCommand.Transaction.Rollback();
				throw ex;
			} finally {
				// Runs after commit or rollback, closing the connection and disposing the command
				// only when this method created them.
				if ((iManageConnection)) {
					MainConnection.Close();
					sqlCommand.Dispose();
				}
			}

			// ExecuteNonQuery returns -1 when the procedure suppresses row counts, which still
			// yields true here. Only an explicit count of 0 gives false.
			return NumberOfRecordsAffected != 0;
		}

		#endregion

		#region Update Methods

		public bool Update(clsXmlFiles businessObject)
		{
			try {
				return Updates(businessObject, null);
			} catch (Exception ex) {
				throw ex;
			}
		}

		public bool Update(clsXmlFiles businessObject, SqlCommand sqlCommand)
		{
			try {
				return Updates(businessObject, sqlCommand);
			} catch (Exception ex) {
				throw ex;
			}
		}

		/// <summary>
		/// Same connection and transaction handling as Inserts, but runs XmlFiles_Update with the
		/// same two values.
		/// </summary>
		public bool Updates(clsXmlFiles businessObject, SqlCommand sqlCommand)
		{
			int NumberOfRecordsAffected = 0;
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
				sqlCommand.Parameters.Clear();
			}

			sqlCommand.CommandText = "dbo.[XmlFiles_Update]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@XmlID", SqlDbType.Int, 4, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.XmlID));
				sqlCommand.Parameters.Add(new SqlParameter("@FileData", SqlDbType.Xml, -1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.FileData));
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

		public bool UpdateByCommand(clsXmlFiles businessObject, string @where)
		{
			try {
				return UpdatesByCommand(businessObject, @where, null);
			} catch (Exception ex) {
				throw ex;
			}
		}

		public bool UpdateByCommand(clsXmlFiles businessObject, string @where, SqlCommand sqlCommand)
		{
			try {
				return UpdatesByCommand(businessObject, @where, sqlCommand);
			} catch (Exception ex) {
				throw ex;
			}
		}

		public bool UpdatesByCommand(clsXmlFiles businessObject, string @where, SqlCommand sqlCommand)
		{
			int NumberOfRecordsAffected = 0;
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
				sqlCommand.Parameters.Clear();
			}

			sqlCommand.CommandText = "dbo.[XmlFiles_UpdateByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@XmlID", SqlDbType.Int, 4, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.XmlID));
				sqlCommand.Parameters.Add(new SqlParameter("@FileData", SqlDbType.Xml, -1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.FileData));
				// This parameter's SQL type is inferred from the string. A null @where leaves the
				// parameter without a value.
				sqlCommand.Parameters.Add(new SqlParameter("@Where", @where));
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

		#endregion

		#region Select Methods

		/// <summary>
		/// Convenience overload that lets SelectByPrimaryKey open and close the connection itself.
		/// </summary>
		public clsXmlFiles SelectByPrimaryKey(clsXmlFilesKeys keys)
		{
			try {
				return SelectByPrimaryKey(keys, null);
			} catch (Exception ex) {
				throw ex;
			}
		}

		/// <summary>
		/// Returns the row matching keys.XmlID as a new object, or null when the procedure returns
		/// no row. Only the first row is read.
		/// </summary>
		public clsXmlFiles SelectByPrimaryKey(clsXmlFilesKeys keys, SqlCommand sqlCommand)
		{
			bool iManageConnection = false;

			try {
				// Unlike the write methods, the connection setup sits inside the try, so a failed
				// Open still reaches the finally block.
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

				sqlCommand.CommandText = "dbo.[XmlFiles_SelectByPrimaryKey]";
				sqlCommand.CommandType = CommandType.StoredProcedure;

				sqlCommand.Parameters.Add(new SqlParameter("@XmlID", SqlDbType.Int, 4, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, keys.XmlID));

				IDataReader reader = sqlCommand.ExecuteReader();

				if ((reader.Read())) {
					clsXmlFiles businessObject = new clsXmlFiles();
					PopulateBusinessObjectFromReader(businessObject, reader);
					// The reader is closed before returning so a caller-supplied command's
					// connection can run its next command.
					reader.Close();
					return businessObject;
				}

				reader.Close();
				// No matching row yields null rather than an empty object, so callers must check
				// for null.
				return null;
			} catch (Exception ex) {
				throw ex;
			} finally {
				if ((iManageConnection)) {
					MainConnection.Close();
					sqlCommand.Dispose();
				}
			}
		}

		/// <summary>
		/// Always opens and closes MainConnection itself and takes no transaction. It therefore
		/// cannot join a caller's transaction and must not be called while MainConnection is open.
		/// </summary>
		public List<clsXmlFiles> SelectAll()
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[XmlFiles_SelectAll]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				MainConnection.Open();

				IDataReader reader = sqlCommand.ExecuteReader();

				// PopulateObjectsFromReader consumes and closes the reader. An empty table gives
				// an empty list, never null.
				return PopulateObjectsFromReader(reader);
			} catch (Exception ex) {
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}
		}

		/// <summary>
		/// Same query as SelectAll, but the rows are loaded untyped into a DataTable instead of
		/// being mapped to objects.
		/// </summary>
		public DataTable SelectAllDT()
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[XmlFiles_SelectAll]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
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

		/// <summary>
		/// Passes a column name and a value to XmlFiles_SelectByField. The value's SQL type is
		/// inferred from its .NET type by the SqlParameter(string, object) constructor.
		/// </summary>
		public List<clsXmlFiles> SelectByField(string fieldName, object value)
		{
			SqlCommand sqlCommand = new SqlCommand();

			sqlCommand.CommandText = "dbo.[XmlFiles_SelectByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				sqlCommand.Parameters.Add(new SqlParameter("@Value", value));

				// Parameters are added before the connection opens; the order does not matter
				// since nothing runs until ExecuteReader.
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

		/// <summary>
		/// Transaction-aware form of SelectByField. With a null command it opens its own connection
		/// and transaction; with a caller's command it clears and reuses it.
		/// </summary>
		public List<clsXmlFiles> SelectByField(string fieldName, object value, SqlCommand sqlCommand)
		{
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
				sqlCommand.Parameters.Clear();
			}

			sqlCommand.CommandText = "dbo.[XmlFiles_SelectByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				sqlCommand.Parameters.Add(new SqlParameter("@Value", value));

				IDataReader reader = sqlCommand.ExecuteReader();

				return PopulateObjectsFromReader(reader);
			} catch (Exception ex) {
				throw ex;
			} finally {
				if ((iManageConnection)) {
					MainConnection.Close();
					sqlCommand.Dispose();
				}
			}
		}

		/// <summary>
		/// DataTable form of SelectByField that always manages MainConnection itself.
		/// </summary>
		public DataTable SelectByFieldDT(string fieldName, object value)
		{
			SqlCommand sqlCommand = new SqlCommand();

			sqlCommand.CommandText = "dbo.[XmlFiles_SelectByField]";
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

		/// <summary>
		/// DataTable form of SelectByField that can run on a caller's command and transaction.
		/// </summary>
		public DataTable SelectByFieldDT(string fieldName, object value, SqlCommand sqlCommand)
		{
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
				sqlCommand.Parameters.Clear();
			}

			sqlCommand.CommandText = "dbo.[XmlFiles_SelectByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				sqlCommand.Parameters.Add(new SqlParameter("@Value", value));

				DataTable dt = new DataTable();
				dt.Load(sqlCommand.ExecuteReader());

				return dt;
			} catch (Exception ex) {
				throw ex;
			} finally {
				if ((iManageConnection)) {
					MainConnection.Close();
					sqlCommand.Dispose();
				}
			}
		}

		#endregion

		#region Delete Methods

		/// <summary>
		/// Deletes using its own connection and transaction through Deletes.
		/// </summary>
		public bool Delete(clsXmlFilesKeys keys)
		{
			try {
				return Deletes(keys, null);
			} catch (Exception ex) {
				throw ex;
			}
		}

		public bool Delete(clsXmlFilesKeys keys, SqlCommand sqlCommand)
		{
			try {
				return Deletes(keys, sqlCommand);
			} catch (Exception ex) {
				throw ex;
			}
		}


		/// <summary>
		/// Runs XmlFiles_DeleteByPrimaryKey for keys.XmlID. It returns false when the procedure
		/// reports zero rows, for example when the key does not exist.
		/// </summary>
		public bool Deletes(clsXmlFilesKeys keys, SqlCommand sqlCommand)
		{
			int NumberOfRecordsAffected = 0;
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
				sqlCommand.Parameters.Clear();
			}

			sqlCommand.CommandText = "dbo.[XmlFiles_DeleteByPrimaryKey]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@XmlID", SqlDbType.Int, 4, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, keys.XmlID));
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


		/// <summary>
		/// Deletes by column name and value in a transaction it manages itself.
		/// </summary>
		public bool DeleteByField(string fieldName, object value)
		{
			try {
				return DeletesByField(fieldName, value, null);
			} catch (Exception ex) {
				throw ex;
			}
		}

		public bool DeleteByField(string fieldName, object value, SqlCommand sqlCommand)
		{
			try {
				return DeletesByField(fieldName, value, sqlCommand);
			} catch (Exception ex) {
				throw ex;
			}
		}

		/// <summary>
		/// Removes rows through XmlFiles_DeleteByField with the same ownership rules as Inserts. A
		/// value type the procedure cannot compare is reported as a SqlException and rolled back.
		/// </summary>
		public bool DeletesByField(string fieldName, object value, SqlCommand sqlCommand)
		{
			int NumberOfRecordsAffected = 0;
			bool iManageConnection = false;

			if ((sqlCommand == null)) {
				MainConnection.Open();
				sqlCommand = new SqlCommand();
				SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
				sqlCommand.Transaction = mySqlTransaction;
				sqlCommand.Connection = MainConnection;
				iManageConnection = true;
			}
			else {
				sqlCommand.Parameters.Clear();
			}

			sqlCommand.CommandText = "dbo.[XmlFiles_DeleteByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				sqlCommand.Parameters.Add(new SqlParameter("@Value", value));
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

		#endregion

		#region Max and Next Methods

		/// <summary>
		/// Forwards to the three-argument overload with a null command.
		/// </summary>
		public object NextByField(string fieldName, string SqlWhere)
		{
			try {
				return NextByField(fieldName, SqlWhere, null);
			} catch (Exception ex) {
				throw ex;
			}
		}

		/// <summary>
		/// Returns the single value produced by XmlFiles_NextByField for the given column and
		/// filter, as an untyped object the caller must convert.
		/// </summary>
		public object NextByField(string fieldName, string SqlWhere, SqlCommand sqlCommand)
		{
			// The initial "" is overwritten by ExecuteScalar unless the call throws.
			object Result = "";
			bool iManageConnection = false;

			if ((sqlCommand == null)) {
				MainConnection.Open();
				sqlCommand = new SqlCommand();
				SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
				sqlCommand.Transaction = mySqlTransaction;
				sqlCommand.Connection = MainConnection;
				iManageConnection = true;
			}
			else {
				sqlCommand.Parameters.Clear();
			}


			sqlCommand.CommandText = "dbo.[XmlFiles_NextByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				sqlCommand.Parameters.Add(new SqlParameter("@Where", SqlWhere));
				// ExecuteScalar returns null when the procedure yields no rows and DBNull.Value
				// when the first column is SQL NULL, so callers must handle both before
				// converting.
				Result = sqlCommand.ExecuteScalar();
			} catch (Exception ex) {
				throw ex;
			} finally {
				if ((iManageConnection)) {
					MainConnection.Close();
					sqlCommand.Dispose();
				}
			}

			return Result;
		}

		#endregion

		#region Special DeleteByCommand and SelectByCommand Methods

		/// <summary>
		/// Deletes through a caller-supplied filter using this class's own transaction.
		/// </summary>
		public bool DeleteByCommand(string @where)
		{
			try {
				return DeletesByCommand(@where, null);
			} catch (Exception ex) {
				throw ex;
			}
		}

		public bool DeleteByCommand(string @where, SqlCommand sqlCommand)
		{
			try {
				return DeletesByCommand(@where, sqlCommand);
			} catch (Exception ex) {
				throw ex;
			}
		}

		/// <summary>
		/// Sends only the filter string to XmlFiles_DeleteByCommand and reports whether any rows
		/// were counted as removed.
		/// </summary>
		public bool DeletesByCommand(string @where, SqlCommand sqlCommand)
		{
			int NumberOfRecordsAffected = 0;
			bool iManageConnection = false;

			if ((sqlCommand == null)) {
				MainConnection.Open();
				sqlCommand = new SqlCommand();
				SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
				sqlCommand.Transaction = mySqlTransaction;
				sqlCommand.Connection = MainConnection;
				iManageConnection = true;
			}
			else {
				sqlCommand.Parameters.Clear();
			}

			sqlCommand.CommandText = "dbo.[XmlFiles_DeleteByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@Where", @where));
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

		/// <summary>
		/// Returns objects for rows selected by a filter and sort text passed to
		/// XmlFiles_SelectByCommand. How those strings are applied is up to that procedure.
		/// </summary>
		public List<clsXmlFiles> SelectByCommand(string SQLWhere, string SQLSort)
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[XmlFiles_SelectByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@Where", SQLWhere));
				// An empty sort string is still sent as a value, so the procedure receives ""
				// rather than a missing parameter.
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

		/// <summary>
		/// Transaction-aware form of SelectByCommand, following the same null-command ownership
		/// rule as the write methods.
		/// </summary>
		public List<clsXmlFiles> SelectByCommand(string SQLWhere, string SQLSort, SqlCommand sqlCommand)
		{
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
				sqlCommand.Parameters.Clear();
			}

			sqlCommand.CommandText = "dbo.[XmlFiles_SelectByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@Where", SQLWhere));
				sqlCommand.Parameters.Add(new SqlParameter("@SQLSort", SQLSort));

				IDataReader reader = sqlCommand.ExecuteReader();

				return PopulateObjectsFromReader(reader);
			} catch (Exception ex) {
				throw ex;
			} finally {
				if ((iManageConnection)) {
					MainConnection.Close();
					sqlCommand.Dispose();
				}
			}
		}

		/// <summary>
		/// DataTable form of SelectByCommand that always opens and closes MainConnection.
		/// </summary>
		public DataTable SelectByCommandDT(string SQLWhere, string SQLSort)
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[XmlFiles_SelectByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@Where", SQLWhere));
				sqlCommand.Parameters.Add(new SqlParameter("@SQLSort", SQLSort));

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

		/// <summary>
		/// DataTable form of SelectByCommand that can run on a caller's command.
		/// </summary>
		public DataTable SelectByCommandDT(string SQLWhere, string SQLSort, SqlCommand sqlCommand)
		{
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
				sqlCommand.Parameters.Clear();
			}

			sqlCommand.CommandText = "dbo.[XmlFiles_SelectByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@Where", SQLWhere));
				sqlCommand.Parameters.Add(new SqlParameter("@SQLSort", SQLSort));

				DataTable dt = new DataTable();
				dt.Load(sqlCommand.ExecuteReader());

				return dt;
			} catch (Exception ex) {
				throw ex;
			} finally {
				if ((iManageConnection)) {
					MainConnection.Close();
					sqlCommand.Dispose();
				}
			}
		}

		#endregion

		#region Populate Methods

		/// <summary>
		/// Columns are located by name using the enum member text, so the result set must contain
		/// columns named exactly like the clsXmlFilesFields members.
		/// </summary>
		internal void PopulateBusinessObjectFromReader(clsXmlFiles businessObject, IDataReader dataReader)
		{
			// GetInt32 requires a non-NULL integer column; a NULL XmlID throws.
			businessObject.XmlID = dataReader.GetInt32(dataReader.GetOrdinal(clsXmlFiles.clsXmlFilesFields.XmlID.ToString()));
			// The xml column is read as text. A NULL FileData makes GetString throw, which aborts
			// the whole read.
			businessObject.FileData = dataReader.GetString(dataReader.GetOrdinal(clsXmlFiles.clsXmlFilesFields.FileData.ToString()));
		}

		/// <summary>
		/// Reads every remaining row into a new object each time, so a reader positioned past some
		/// rows yields only the rest.
		/// </summary>
		internal List<clsXmlFiles> PopulateObjectsFromReader(IDataReader dataReader)
		{
			var result = new List<clsXmlFiles>();

			while ((dataReader.Read())) {
				clsXmlFiles businessObject = new clsXmlFiles();
				PopulateBusinessObjectFromReader(businessObject, dataReader);
				result.Add(businessObject);
			}

			// Closing here frees the connection for the next command when it is shared with a
			// caller.
			dataReader.Close();

			return result;
		}

		#endregion

	}

}
