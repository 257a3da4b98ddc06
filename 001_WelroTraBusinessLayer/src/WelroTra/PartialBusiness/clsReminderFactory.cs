using System;
using System.Data.SqlClient;


namespace WelroTra.PartialBusiness
{
    public class clsReminderFactory
    {
        static  WelroTra.BusinessLayer.DataLayer.clsObjectSql SqlObject = new BusinessLayer.DataLayer.clsObjectSql();
        static  WelroTra.BusinessLayer.DataLayer.clsBinaryFilesSql SqlBinaryFiles = new BusinessLayer.DataLayer.clsBinaryFilesSql();


        /// <summary>
        /// Saves the object row and its binary contents in one transaction, so neither row is kept
        /// without the other. BinaryID is copied from businessObject.ID after SqlObject.Insert runs,
        /// so that call must come first.
        /// </summary>
        public static bool Insert(WelroTra.BusinessLayer.clsObject businessObject,WelroTra.BusinessLayer.clsBinaryFiles binaryFiles)
        {

            SqlCommand cmd = new SqlCommand();

            // Opened before the try, so a failure to open is thrown as is, with no transaction to
            // roll back. The finally block closes the connection on every other path.
            BusinessLayer.DataLayer.DataLayerBase.MainConnection.Open();

            SqlTransaction trans = BusinessLayer.DataLayer.DataLayerBase.MainConnection.BeginTransaction();
            cmd.Transaction = trans;
            cmd.Connection = BusinessLayer.DataLayer.DataLayerBase.MainConnection;

            try
            {

                SqlObject.Insert(businessObject, cmd);
                binaryFiles.BinaryID = businessObject.ID;
                SqlBinaryFiles.Insert(binaryFiles, cmd);
                cmd.Transaction.Commit();

                return true;
            }
            catch (Exception ex)
            {
                // Rollback undoes both writes. The original error stays as the inner exception.
                cmd.Transaction.Rollback();
                throw new Exception("clsAccDocument::Insert::Error occured.", ex);
            }
            finally
            {
                BusinessLayer.DataLayer.DataLayerBase.MainConnection.Close();
            }

        }



         /// <summary>
         /// Same transaction pattern as Insert, but BinaryID is not reassigned here, so binaryFiles
         /// must already carry the object's ID.
         /// </summary>
         public static bool Update(WelroTra.BusinessLayer.clsObject businessObject,WelroTra.BusinessLayer.clsBinaryFiles binaryFiles)
        {

            SqlCommand cmd = new SqlCommand();

            BusinessLayer.DataLayer.DataLayerBase.MainConnection.Open();

            SqlTransaction trans = BusinessLayer.DataLayer.DataLayerBase.MainConnection.BeginTransaction();
            cmd.Transaction = trans;
            cmd.Connection = BusinessLayer.DataLayer.DataLayerBase.MainConnection;

            try
            {
                
                SqlObject.Updates(businessObject, cmd);
                SqlBinaryFiles.Update(binaryFiles, cmd);
                cmd.Transaction.Commit();

                return true;
            }
            catch (Exception ex)
            {
                cmd.Transaction.Rollback();
                throw new Exception("clsAccDocument::Insert::Error occured.", ex);
            }
            finally
            {
                BusinessLayer.DataLayer.DataLayerBase.MainConnection.Close();
            }

        }

    }
}
