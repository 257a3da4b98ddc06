using System;
using System.Text;
using WelroTra.BusinessLayer;
using WelroTra.PartialBusiness;

namespace WelroTraExample
{
    /// <summary>
    /// Stores a file type, then a file row and its contents in one transaction, reads them back and prints them.
    /// The database is the "WelroTra" connection string of App.config (the SQL Server stand-in on 127.0.0.1:14330).
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var type = new clsType { ID = Convert.ToByte(clsTypeFactory.Next(clsType.clsTypeFields.ID)), Name = "Text document" };
            clsTypeFactory.Insert(type);

            var file = new clsObject { IDMaster = 1, FileName = "notes.txt", Size = "11 B", TypeID = type.ID, CreatedUser = 1, CreatedTime = "1403/01/15 10:00" };
            var contents = new clsBinaryFiles { FileData = Encoding.UTF8.GetBytes("Hello, file") };
            clsReminderFactory.Insert(file, contents);

            clsType storedType = clsTypeFactory.GetByPrimaryKey(new clsTypeKeys(type.ID));
            clsObject storedFile = clsObjectFactory.GetByPrimaryKey(new clsObjectKeys(file.ID));
            clsBinaryFiles storedContents = clsBinaryFilesFactory.GetByPrimaryKey(new clsBinaryFilesKeys(file.ID));
            Console.WriteLine("Type {0}: {1}", storedType.ID, storedType.Name);
            Console.WriteLine("File {0}: {1}, {2}, type {3}, created {4} by user {5}", storedFile.ID, storedFile.FileName,
                storedFile.Size, storedFile.TypeID, storedFile.CreatedTime, storedFile.CreatedUser);
            Console.WriteLine("Contents of file {0}: \"{1}\"", storedContents.BinaryID, Encoding.UTF8.GetString(storedContents.FileData));
        }
    }
}
