/*
 * Exercises the WelroTra factories against a live SQL Server database, checking their rules and
 * error paths rather than ordinary round trips. Each case starts from the state
 * SqlServerFixture.Clean leaves, inserts only the rows it needs, and then asserts on return
 * values, on rows left behind after a failure, or on nulls for absent keys. Theories take their
 * calls as delegates from static data sources, so a single setup and assertion covers several
 * factories. Some cases use reflection to build the internal data-layer objects, so they can test
 * disposal and shared commands directly.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using WelroTra.BusinessLayer;
using WelroTra.PartialBusiness;
using Xunit;

namespace Tests.BusinessLayer
{
    /// <summary>The rules and error paths the factories and clsReminderFactory rest on.</summary>
    [Collection("WelroTra")]
    public class WelroTraRuleTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Clean runs before each case and no case
        /// sees another's rows.
        /// </summary>
        public WelroTraRuleTests()
        {
            SqlServerFixture.Clean();
        }

        [Fact]
        public void NextIsOneOnAnEmptyTableAndWhereNoRowMatches()
        {
            Assert.Equal(1, clsTypeFactory.Next(clsType.clsTypeFields.ID));
            clsObjectFactory.Insert(SqlServerFixture.NewObject("a.pdf"));
            // The filter matches no row even though the table now holds one, so Next gives 1 just
            // as it does on an empty table.
            Assert.Equal(1L, clsObjectFactory.Next(clsObject.clsObjectFields.IDMaster, "TypeID = 2"));
        }

        [Fact]
        public void PersianKeyboardTextIsFoundAndDeletedByFieldAsTyped()
        {
            // Keheh (U+06A9) and farsi yeh (U+06CC) are stored as kaf and arabic yeh.
            const string book = "\u06A9\u062A\u0627\u0628", note = "\u06CC\u0627\u062F\u062F\u0627\u0634\u062A.txt";
            clsTypeFactory.Insert(new clsType { ID = 1, Name = book });
            clsObjectFactory.Insert(SqlServerFixture.NewObject(note));

            // The lookups pass the same keyboard strings that were inserted, so the stored form
            // must also be applied to the search value for any row to match.
            Assert.Single(clsTypeFactory.GetAllByField(clsType.clsTypeFields.Name, book));
            Assert.Single(clsObjectFactory.GetAllByFieldDT(clsObject.clsObjectFields.FileName, note).Rows);
            Assert.True(clsObjectFactory.Delete(clsObject.clsObjectFields.FileName, note));
            Assert.True(clsTypeFactory.Delete(clsType.clsTypeFields.Name, book));
        }

        public static IEnumerable<object[]> WritesMatchingNoRow()
        {
            yield return new object[] { (Func<bool>)(() => clsTypeFactory.Update(new clsType { ID = 9, Name = "x" })) };
            yield return new object[] { (Func<bool>)(() => clsTypeFactory.Update(new clsType { ID = 1, Name = "x" }, "Name = 'none'")) };
            yield return new object[] { (Func<bool>)(() => clsObjectFactory.Update(new clsObject { ID = 999, IDMaster = 1 })) };
            yield return new object[] { (Func<bool>)(() => clsBinaryFilesFactory.Update(new clsBinaryFiles { BinaryID = 9, FileData = new byte[0] })) };
            yield return new object[] { (Func<bool>)(() => clsTypeFactory.Delete(new clsTypeKeys(9))) };
            yield return new object[] { (Func<bool>)(() => clsObjectFactory.Delete("FileName = 'none'")) };
            yield return new object[] { (Func<bool>)(() => clsXmlFilesFactory.Delete(clsXmlFiles.clsXmlFilesFields.XmlID, 9)) };
        }

        [Theory]
        [MemberData(nameof(WritesMatchingNoRow))]
        public void UpdateOrDeleteMatchingNoRowReturnsFalse(Func<bool> write)
        {
            // These rows keep the tables from being empty, so a false result comes from the key or
            // filter missing and not from an empty table.
            clsTypeFactory.Insert(new clsType { ID = 1, Name = "pdf" });
            clsObjectFactory.Insert(SqlServerFixture.NewObject("a.pdf"));
            clsXmlFilesFactory.Insert(new clsXmlFiles { XmlID = 1, FileData = "<a />" });

            Assert.False(write());
        }

        [Fact]
        public void ReminderFactoryRollsBackTheFileRowWhenItsContentsFail()
        {
            // Contents without FileData reach the database (this factory does not validate) and are refused there.
            Exception ex = Assert.ThrowsAny<Exception>(() => clsReminderFactory.Insert(SqlServerFixture.NewObject("a.pdf"), new clsBinaryFiles()));
            // The factory rethrows its own exception and keeps the database error as the inner
            // exception.
            Assert.IsType<SqlException>(ex.InnerException);
            // The object row was inserted before the contents failed, so an empty table shows it
            // was rolled back.
            Assert.Empty(clsObjectFactory.GetAll());

            clsObject file = SqlServerFixture.NewObject("b.pdf");
            clsReminderFactory.Insert(file, new clsBinaryFiles { FileData = new byte[] { 1 } });
            file.Size = "2 KB";
            Assert.ThrowsAny<Exception>(() => clsReminderFactory.Update(file, new clsBinaryFiles { BinaryID = file.ID }));
            // The stored size is still the one written at insert, so the 2 KB change was undone
            // with the failed contents.
            Assert.Equal("12 KB", clsObjectFactory.GetByPrimaryKey(new clsObjectKeys(file.ID)).Size);
        }

        // The data objects are internal: the factories each hold one and never dispose it, so these cases make their own.
        private static object DataObject(string name)
        {
            // Passing true lets Activator call a non-public constructor.
            return Activator.CreateInstance(typeof(clsType).Assembly.GetType("WelroTra.BusinessLayer.DataLayer." + name), true);
        }

        [Fact]
        public void DisposingDataObjectsOneAfterAnotherLeavesTheFactoriesTheirConnection()
        {
            var first = (IDisposable)DataObject("clsTypeSql");
            var second = (IDisposable)DataObject("clsTypeSql");
            // Disposing both objects in turn must not close the connection the factories keep, or
            // the insert below would fail.
            first.Dispose();
            second.Dispose();

            Assert.True(clsTypeFactory.Insert(new clsType { ID = 1, Name = "pdf" }));
            Assert.Single(clsTypeFactory.GetAll());
        }

        [Fact]
        public void MissingXmlKeyLeavesTheCallersCommandReady()
        {
            object xmlFiles = DataObject("clsXmlFilesSql");
            // This overload runs on a command the caller supplies, instead of one the data object
            // makes.
            var select = xmlFiles.GetType().GetMethod("SelectByPrimaryKey", new[] { typeof(clsXmlFilesKeys), typeof(SqlCommand) });
            using (var connection = new SqlConnection(ConfigurationManager.ConnectionStrings["WelroTra"].ConnectionString))
            {
                connection.Open();
                // The transaction is never committed, and disposing the connection rolls it back.
                var command = new SqlCommand { Connection = connection, Transaction = connection.BeginTransaction() };

                Assert.Null(select.Invoke(xmlFiles, new object[] { new clsXmlFilesKeys(9), command }));
                // The same command is used again, so this call succeeds only if the first miss
                // left it usable.
                Assert.Null(select.Invoke(xmlFiles, new object[] { new clsXmlFilesKeys(9), command }));
            }
        }

        /// <summary>
        /// No case inserts rows before these run, so key 9 is absent from every table.
        /// </summary>
        public static IEnumerable<object[]> MissingKeys()
        {
            yield return new object[] { (Func<object>)(() => clsTypeFactory.GetByPrimaryKey(new clsTypeKeys(9))) };
            yield return new object[] { (Func<object>)(() => clsObjectFactory.GetByPrimaryKey(new clsObjectKeys(9))) };
            yield return new object[] { (Func<object>)(() => clsBinaryFilesFactory.GetByPrimaryKey(new clsBinaryFilesKeys(9))) };
            yield return new object[] { (Func<object>)(() => clsXmlFilesFactory.GetByPrimaryKey(new clsXmlFilesKeys(9))) };
        }

        [Theory]
        [MemberData(nameof(MissingKeys))]
        public void GetByPrimaryKeyOfAMissingKeyIsNull(Func<object> get)
        {
            Assert.Null(get());
        }
    }
}
