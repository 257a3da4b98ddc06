using System;
using System.Data.SqlClient;
using SqlServerStandIn;
using WelroTra.BusinessLayer;
using Xunit;

namespace Tests.BusinessLayer
{
    /// <summary>
    /// Starts the SQL Server stand-in once for the 001 tests, on 127.0.0.1:14330 with the repository's schema; the
    /// data layer finds it through the "WelroTra" connection string of App.config.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        readonly TdsServer _server = new TdsServer(14330, TdsServer.FindSchema(AppDomain.CurrentDomain.BaseDirectory));

        public SqlServerFixture()
        {
            _server.Start();
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            _server.Stop();
        }

        /// <summary>Empties the four tables through the factories (an empty condition deletes every row).</summary>
        public static void Clean()
        {
            clsTypeFactory.Delete("");
            clsObjectFactory.Delete("");
            clsBinaryFilesFactory.Delete("");
            clsXmlFilesFactory.Delete("");
        }

        public static clsObject NewObject(string fileName)
        {
            return new clsObject { IDMaster = 10, FileName = fileName, Size = "12 KB", TypeID = 1, CreatedUser = 5, CreatedTime = "1403/01/15 10:00" };
        }
    }

    [CollectionDefinition("WelroTra")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
