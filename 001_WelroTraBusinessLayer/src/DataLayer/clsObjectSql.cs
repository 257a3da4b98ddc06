/*
 * Reads and writes file metadata rows, twelve columns from the ID and IDMaster keys through
 * Komaki, by calling stored procedures on the MainConnection inherited from DataLayerBase. Queries
 * and deletes build their own SqlCommand, open the connection and close it in a finally block, and
 * they map result rows into clsObject through PopulateBusinessObjectFromReader or load them into a
 * DataTable. Insert, Updates and UpdateByCommand share AddParameters, which binds every column and
 * sends string values through ReplaceInvalidCharachters. String values given to the by-field
 * methods get the same treatment. Insert and Updates either own their transaction or run inside
 * the one on a command the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using WelroTra.BusinessLayer;

namespace WelroTra.BusinessLayer.DataLayer
{

	/// <summary>
	/// Data access for file metadata rows through the dbo.Object_* stored procedures. Insert and
	/// Updates take an optional SqlCommand, so clsReminderFactory can write the row and its
	/// contents in one transaction; the other methods open and close MainConnection themselves.
	/// </summary>
	internal class clsObjectSql : DataLayerBase
	{

		#region CTORS

		public clsObjectSql()
		{
		}

		#endregion

		#region Insert Methods

		public bool Insert(clsObject businessObject)
		{
			try {
				// A null command makes the two-argument Insert open MainConnection, run in its own
				// transaction and close the connection again.
				return Insert(businessObject, null);
			} catch (Exception ex) {
				throw ex;
			}
		}

		/// <summary>
		/// The database makes the ID; it comes back in the @ID output parameter and is copied into
		/// businessObject.ID before the caller's next write.
		/// </summary>
		public bool Insert(clsObject businessObject, SqlCommand sqlCommand)
		{
			int NumberOfRecordsAffected = 0;
			// Set only when this call created the command; it chooses whether commit, rollback,
			// Close and Dispose are done here or by the caller.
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
				// A shared command still carries the previous procedure's parameters, which are
				// dropped so that only this procedure's list is sent.
				sqlCommand.Parameters.Clear();
			}

			sqlCommand.CommandText = "dbo.[Object_Insert]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				// Passing Output as the ID direction is what lets @ID be read back after the call;
				// Updates and UpdateByCommand pass Input, so there the object's ID is sent
				// instead.
				AddParameters(businessObject, sqlCommand, ParameterDirection.Output);
				NumberOfRecordsAffected = sqlCommand.ExecuteNonQuery();
				// The cast to int throws InvalidCastException if the procedure leaves @ID NULL;
				// because it is inside the try, that rolls back an owned transaction like any
				// other failure.
				businessObject.ID = (int)sqlCommand.Parameters["@ID"].Value;
				// With a caller's command nothing is committed here, so the new row and its ID
				// stay uncommitted until the caller commits.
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

			// True when ExecuteNonQuery reports any non-zero count: 1 for one inserted row, and
			// also -1 if the procedure turns row counting off.
			return NumberOfRecordsAffected != 0;
		}

		#endregion

		#region Update Methods

		public bool Update(clsObject businessObject)
		{
			try {
				// Delegates to Updates, the two-argument form, with a null command so that this
				// call owns its connection and transaction.
				return Updates(businessObject, null);
			} catch (Exception ex) {
				throw ex;
			}
		}

		public bool Updates(clsObject businessObject, SqlCommand sqlCommand)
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
				// Same sharing rule as Insert: a caller's command is reused with only its
				// parameter list reset, and its transaction is left open for the caller.
				sqlCommand.Parameters.Clear();
			}

			sqlCommand.CommandText = "dbo.[Object_Update]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				// Input direction sends the object's current ID value along with the other eleven
				// columns.
				AddParameters(businessObject, sqlCommand, ParameterDirection.Input);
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

			// Returns false when the count is 0, for example when the procedure changed no row.
			return NumberOfRecordsAffected != 0;
		}

		public bool UpdateByCommand(clsObject businessObject, string @where)
		{
			int NumberOfRecordsAffected = 0;
			SqlCommand sqlCommand = new SqlCommand();
			// This method always owns its transaction and cannot be joined to a caller's, unlike
			// Insert and Updates.
			MainConnection.Open();
			SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
			sqlCommand.Transaction = mySqlTransaction;
			sqlCommand.Connection = MainConnection;

			sqlCommand.CommandText = "dbo.[Object_UpdateByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				AddParameters(businessObject, sqlCommand, ParameterDirection.Input);
				// @Where is added after the column parameters and passed as a plain string; how it
				// picks rows is decided inside the procedure.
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

		/// <summary>
		/// One parameter per column, for Insert, Updates and UpdateByCommand. Strings pass through
		/// ReplaceInvalidCharachters and nulls go as DBNull.
		/// </summary>
		private void AddParameters(clsObject businessObject, SqlCommand sqlCommand, ParameterDirection idDirection)
		{
			// idDirection applies to @ID alone, and every other parameter is input. Sizes follow
			// the column types: 4 bytes for Int, 8 for BigInt, -1 for NVarChar(max) and a
			// character count for the other NVarChar columns.
			sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int, 4, idDirection, false, 0, 0, "", DataRowVersion.Proposed, businessObject.ID));
			sqlCommand.Parameters.Add(new SqlParameter("@IDMaster", SqlDbType.BigInt, 8, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, businessObject.IDMaster));
			// The (object) cast lets ?? mix a string with DBNull.Value; DBNull is sent only when
			// ReplaceInvalidCharachters returns null.
			sqlCommand.Parameters.Add(new SqlParameter("@FileName", SqlDbType.NVarChar, -1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, (object)ReplaceInvalidCharachters(businessObject.FileName) ?? DBNull.Value));
			sqlCommand.Parameters.Add(new SqlParameter("@Size", SqlDbType.NVarChar, 50, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, (object)ReplaceInvalidCharachters(businessObject.Size) ?? DBNull.Value));
			// A nullable value with no value boxes to null, so ?? sends DBNull.Value; a TypeID of
			// 3 boxes to byte 3 and is sent as that tinyint.
			sqlCommand.Parameters.Add(new SqlParameter("@TypeID", SqlDbType.TinyInt, 1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, (object)businessObject.TypeID ?? DBNull.Value));
			sqlCommand.Parameters.Add(new SqlParameter("@DateModifiedFile", SqlDbType.NVarChar, 16, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, (object)ReplaceInvalidCharachters(businessObject.DateModifiedFile) ?? DBNull.Value));
			sqlCommand.Parameters.Add(new SqlParameter("@CreatedUser", SqlDbType.SmallInt, 2, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, (object)businessObject.CreatedUser ?? DBNull.Value));
			sqlCommand.Parameters.Add(new SqlParameter("@CreatedTime", SqlDbType.NVarChar, 16, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, (object)ReplaceInvalidCharachters(businessObject.CreatedTime) ?? DBNull.Value));
			sqlCommand.Parameters.Add(new SqlParameter("@ModifiedUser", SqlDbType.SmallInt, 2, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, (object)businessObject.ModifiedUser ?? DBNull.Value));
			sqlCommand.Parameters.Add(new SqlParameter("@ModifiedTime", SqlDbType.NVarChar, 16, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, (object)ReplaceInvalidCharachters(businessObject.ModifiedTime) ?? DBNull.Value));
			sqlCommand.Parameters.Add(new SqlParameter("@TableState", SqlDbType.TinyInt, 1, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, (object)businessObject.TableState ?? DBNull.Value));
			sqlCommand.Parameters.Add(new SqlParameter("@Komaki", SqlDbType.NVarChar, 50, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, (object)ReplaceInvalidCharachters(businessObject.Komaki) ?? DBNull.Value));
		}

		#endregion

		#region Select Methods

		/// <summary>
		/// Returns null when no row matches, and only the first row is read.
		/// </summary>
		public clsObject SelectByPrimaryKey(clsObjectKeys keys)
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[Object_SelectByPrimaryKey]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int, 4, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, keys.ID));

				MainConnection.Open();

				IDataReader reader = sqlCommand.ExecuteReader();

				// The reader is closed before the object is returned, and the finally block then
				// closes MainConnection either way.
				if ((reader.Read())) {
					clsObject businessObject = new clsObject();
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

		public List<clsObject> SelectAll()
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[Object_SelectAll]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				MainConnection.Open();

				IDataReader reader = sqlCommand.ExecuteReader();

				// PopulateObjectsFromReader closes the reader before the finally block runs; a
				// query with no rows yields an empty list, not null.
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
			sqlCommand.CommandText = "dbo.[Object_SelectAll]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				MainConnection.Open();

				DataTable dt = new DataTable();
				// Load copies every row into the table, so the table remains usable after the
				// connection is closed.
				dt.Load(sqlCommand.ExecuteReader());

				return dt;
			} catch (Exception ex) {
				throw ex;
			} finally {
				MainConnection.Close();
				sqlCommand.Dispose();
			}
		}

		public List<clsObject> SelectByField(string fieldName, object value)
		{
			SqlCommand sqlCommand = new SqlCommand();

			sqlCommand.CommandText = "dbo.[Object_SelectByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				// Strings pass through ReplaceInvalidCharachters, the same treatment AddParameters
				// gives stored text, so searched and stored values are transformed alike; other
				// types go through unchanged, with their SQL type inferred by SqlClient.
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

			sqlCommand.CommandText = "dbo.[Object_SelectByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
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

		public bool Delete(clsObjectKeys keys)
		{
			int NumberOfRecordsAffected = 0;
			SqlCommand sqlCommand = new SqlCommand();
			MainConnection.Open();
			SqlTransaction mySqlTransaction = MainConnection.BeginTransaction();
			sqlCommand.Transaction = mySqlTransaction;
			sqlCommand.Connection = MainConnection;

			sqlCommand.CommandText = "dbo.[Object_DeleteByPrimaryKey]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				// Deletes by ID alone inside its own transaction, which is committed before the
				// method returns.
				sqlCommand.Parameters.Add(new SqlParameter("@ID", SqlDbType.Int, 4, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Proposed, keys.ID));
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

			sqlCommand.CommandText = "dbo.[Object_DeleteByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				// String values get the same ReplaceInvalidCharachters treatment as in
				// SelectByField, so a delete uses the same transformed text as a select on that
				// value.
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
			sqlCommand.CommandText = "dbo.[Object_NextByField]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@FieldName", fieldName));
				sqlCommand.Parameters.Add(new SqlParameter("@Where", SqlWhere));

				MainConnection.Open();

				// ExecuteScalar yields the first column of the first row, null when no rows come
				// back and DBNull.Value for a NULL cell, so callers must test for both before
				// casting.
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

			sqlCommand.CommandText = "dbo.[Object_DeleteByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;

			try {
				// Only the where text is sent; every row the procedure matches with it is removed
				// in one committed transaction.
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

		public List<clsObject> SelectByCommand(string SQLWhere, string SQLSort)
		{
			SqlCommand sqlCommand = new SqlCommand();
			sqlCommand.CommandText = "dbo.[Object_SelectByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@Where", SQLWhere));
				// Filter and sort are sent as given, unlike SelectByField's string value, which
				// passes through ReplaceInvalidCharachters.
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
			sqlCommand.CommandText = "dbo.[Object_SelectByCommand]";
			sqlCommand.CommandType = CommandType.StoredProcedure;
			sqlCommand.Connection = MainConnection;

			try {
				sqlCommand.Parameters.Add(new SqlParameter("@Where", SQLWhere));
				sqlCommand.Parameters.Add(new SqlParameter("@SQLSort", SQLSort));

				MainConnection.Open();

				DataTable dt = new DataTable();
				// The table's columns follow the procedure's result set, not clsObject, and no
				// NULL handling is applied.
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
		/// Nullable columns come back as null when the row holds NULL there.
		/// </summary>
		internal void PopulateBusinessObjectFromReader(clsObject businessObject, IDataReader dataReader)
		{
			// ID and IDMaster are read with typed getters, which throw on a NULL cell, so these
			// two columns must always be filled.
			businessObject.ID = dataReader.GetInt32(dataReader.GetOrdinal(clsObject.clsObjectFields.ID.ToString()));
			businessObject.IDMaster = dataReader.GetInt64(dataReader.GetOrdinal(clsObject.clsObjectFields.IDMaster.ToString()));
			// The as string conversion turns DBNull.Value into null instead of throwing, and a
			// cell of any other type also ends up null rather than raising an error.
			businessObject.FileName = dataReader[clsObject.clsObjectFields.FileName.ToString()] as string;
			businessObject.Size = dataReader[clsObject.clsObjectFields.Size.ToString()] as string;
			// The as byte? conversion needs the boxed value to be exactly a byte: a tinyint cell
			// gives its value, a NULL cell gives null, and an int-typed cell would also give null.
			businessObject.TypeID = dataReader[clsObject.clsObjectFields.TypeID.ToString()] as byte?;
			businessObject.DateModifiedFile = dataReader[clsObject.clsObjectFields.DateModifiedFile.ToString()] as string;
			// Smallint cells arrive boxed as short, so as short? keeps their value, while NULL
			// becomes null.
			businessObject.CreatedUser = dataReader[clsObject.clsObjectFields.CreatedUser.ToString()] as short?;
			businessObject.CreatedTime = dataReader[clsObject.clsObjectFields.CreatedTime.ToString()] as string;
			businessObject.ModifiedUser = dataReader[clsObject.clsObjectFields.ModifiedUser.ToString()] as short?;
			businessObject.ModifiedTime = dataReader[clsObject.clsObjectFields.ModifiedTime.ToString()] as string;
			businessObject.TableState = dataReader[clsObject.clsObjectFields.TableState.ToString()] as byte?;
			businessObject.Komaki = dataReader[clsObject.clsObjectFields.Komaki.ToString()] as string;
		}

		internal List<clsObject> PopulateObjectsFromReader(IDataReader dataReader)
		{
			var result = new List<clsObject>();

			// Each row gets a new clsObject, appended in the order the procedure returns the rows.
			while ((dataReader.Read())) {
				clsObject businessObject = new clsObject();
				PopulateBusinessObjectFromReader(businessObject, dataReader);
				result.Add(businessObject);
			}

			// The reader is closed here so that the caller's finally block can close
			// MainConnection without a reader still open.
			dataReader.Close();

			return result;
		}

		#endregion

	}

}
