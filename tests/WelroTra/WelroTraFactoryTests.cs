/*
 * Runs each WelroTra factory through insert, next-id, update, read and delete against the SQL
 * Server that SqlServerFixture starts. The "WelroTra" collection makes every test here share that
 * one server and run one at a time. The constructor empties all four tables, so the rows a test
 * inserts are the only ones present. Further tests check that clsReminderFactory writes a file row
 * and its contents together, and that a broken business rule throws its descriptions and leaves
 * every table unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelroTra.BusinessLayer;
using WelroTra.PartialBusiness;
using Xunit;

namespace Tests.BusinessLayer
{
    /// <summary>The factories and clsReminderFactory as a caller uses them, against the SQL Server stand-in.</summary>
    [Collection("WelroTra")]
    public class WelroTraFactoryTests
    {
        public WelroTraFactoryTests()
        {
            // Deletes every row of the four tables before each test.
            SqlServerFixture.Clean();
        }

        [Fact]
        public void TypeFactoryWritesReadsAndDeletes()
        {
            Assert.True(clsTypeFactory.Insert(new clsType { ID = 1, Name = "pdf" }));
            Assert.True(clsTypeFactory.Insert(new clsType { ID = 2, Name = "doc" }));
            // Next gives one above the largest ID: with IDs 1 and 2 it returns 3. With the
            // condition Name = 'pdf', only ID 1 counts, so it returns 2.
            Assert.Equal(3, Convert.ToInt32(clsTypeFactory.Next(clsType.clsTypeFields.ID)));
            Assert.Equal(2, Convert.ToInt32(clsTypeFactory.Next(clsType.clsTypeFields.ID, "Name = 'pdf'")));

            // Update without a condition finds the row by its key. The overload with a condition
            // rewrites the rows that match it, so the pdf row becomes txt.
            Assert.True(clsTypeFactory.Update(new clsType { ID = 2, Name = "docx" }));
            Assert.True(clsTypeFactory.Update(new clsType { ID = 1, Name = "txt" }, "Name = 'pdf'"));
            Assert.Equal("txt", clsTypeFactory.GetByPrimaryKey(new clsTypeKeys(1)).Name);
            // Ordering by Name DESC puts "txt" before "docx".
            Assert.Equal(new[] { "txt", "docx" }, clsTypeFactory.GetAllByCommand("ID < 5", "Name DESC").Select(t => t.Name));
            // Type IDs are bytes, so the expected arrays are byte[].
            Assert.Equal(new byte[] { 2 }, clsTypeFactory.GetAllByCommand("Name LIKE 'd%'").Select(t => t.ID));
            Assert.Equal(new byte[] { 2 }, clsTypeFactory.GetAllByField(clsType.clsTypeFields.Name, "docx").Select(t => t.ID));
            Assert.Equal(new byte[] { 1, 2 }, clsTypeFactory.GetAll().Select(t => t.ID).OrderBy(id => id));
            Assert.Equal(2, clsTypeFactory.GetAllDT().Rows.Count);
            Assert.Equal("docx", clsTypeFactory.GetAllByFieldDT(clsType.clsTypeFields.ID, (byte)2).Rows[0]["Name"]);
            Assert.Equal("txt", clsTypeFactory.GetAllByCommandDT("ID = 1").Rows[0]["Name"]);
            // An empty condition filters nothing; ordering by Name puts docx, ID 2, first.
            Assert.Equal((byte)2, clsTypeFactory.GetAllByCommandDT("", "Name").Rows[0]["ID"]);

            // Each Delete overload removes one row: by key, by field value, and by condition. The
            // table ends empty.
            Assert.True(clsTypeFactory.Delete(new clsTypeKeys(1)));
            Assert.True(clsTypeFactory.Delete(clsType.clsTypeFields.Name, "docx"));
            Assert.True(clsTypeFactory.Insert(new clsType { ID = 3, Name = "xls" }));
            Assert.True(clsTypeFactory.Delete("ID = 3"));
            Assert.Empty(clsTypeFactory.GetAll());
        }

        [Fact]
        public void ObjectFactoryWritesReadsAndDeletes()
        {
            clsObject a = SqlServerFixture.NewObject(" \u06A9\u06CC.pdf "), b = SqlServerFixture.NewObject("b.doc");
            Assert.True(clsObjectFactory.Insert(a));
            Assert.True(clsObjectFactory.Insert(b));
            Assert.Equal(a.ID + 1, b.ID); // made by the database
            // Next over all rows gives b.ID + 1. Leaving out b's row gives a.ID + 1.
            Assert.Equal(b.ID + 1, Convert.ToInt32(clsObjectFactory.Next(clsObject.clsObjectFields.ID)));
            Assert.Equal(a.ID + 1, Convert.ToInt32(clsObjectFactory.Next(clsObject.clsObjectFields.ID, "FileName <> 'b.doc'")));

            a.Size = "13 KB";
            a.ModifiedUser = 6;
            // Update by key writes the changed Size and ModifiedUser back.
            Assert.True(clsObjectFactory.Update(a));
            clsObject read = clsObjectFactory.GetByPrimaryKey(new clsObjectKeys(a.ID));
            Assert.Equal("\u0643\u064A.pdf", read.FileName); // trimmed, letter variants stored alike
            // One array compares the fields, so each expected value carries its column's type:
            // long, byte and short. Komaki was never set and reads back null.
            Assert.Equal(new object[] { 10L, "13 KB", (byte)1, (short)5, (short)6, "1403/01/15 10:00", null },
                new object[] { read.IDMaster, read.Size, read.TypeID, read.CreatedUser, read.ModifiedUser, read.CreatedTime, read.Komaki });

            b.Komaki = "k";
            // The condition picks b's row by its file name.
            Assert.True(clsObjectFactory.Update(b, "FileName = 'b.doc'"));
            Assert.Equal("k", clsObjectFactory.GetAllByField(clsObject.clsObjectFields.Komaki, "k").Single().Komaki);
            Assert.Equal(2, clsObjectFactory.GetAllByField(clsObject.clsObjectFields.IDMaster, 10L).Count);
            Assert.Equal(new[] { b.ID, a.ID }, clsObjectFactory.GetAllByCommand("IDMaster = 10", "ID DESC").Select(o => o.ID));
            // Only a still has a null Komaki.
            Assert.Single(clsObjectFactory.GetAllByCommand("Komaki IS NULL"));
            Assert.Equal(2, clsObjectFactory.GetAll().Count);
            Assert.Equal(2, clsObjectFactory.GetAllDT().Rows.Count);
            Assert.Equal("b.doc", clsObjectFactory.GetAllByFieldDT(clsObject.clsObjectFields.ID, b.ID).Rows[0]["FileName"]);
            Assert.Equal("13 KB", clsObjectFactory.GetAllByCommandDT("ID = " + a.ID).Rows[0]["Size"]);
            // With no filter and ordering by FileName, "b.doc" comes first.
            Assert.Equal(b.ID, clsObjectFactory.GetAllByCommandDT("", "FileName").Rows[0]["ID"]);

            // Deleting by key, then by field value, then by condition empties the table.
            Assert.True(clsObjectFactory.Delete(new clsObjectKeys(a.ID)));
            Assert.True(clsObjectFactory.Delete(clsObject.clsObjectFields.Komaki, "k"));
            Assert.True(clsObjectFactory.Insert(SqlServerFixture.NewObject("c.xls")));
            Assert.True(clsObjectFactory.Delete("FileName = 'c.xls'"));
            Assert.Empty(clsObjectFactory.GetAll());
        }

        [Fact]
        public void BinaryFilesFactoryWritesReadsAndDeletes()
        {
            // 100 KB of contents spans many TDS packets each way.
            byte[] big = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
            // The byte cast wraps i * 7, so i = 37 gives 259, which is stored as 3.
            Assert.True(clsBinaryFilesFactory.Insert(new clsBinaryFiles { BinaryID = 1, FileData = big }));
            // An empty array is stored and read back empty, not null.
            Assert.True(clsBinaryFilesFactory.Insert(new clsBinaryFiles { BinaryID = 2, FileData = new byte[0] }));
            Assert.Equal(3, Convert.ToInt32(clsBinaryFilesFactory.Next(clsBinaryFiles.clsBinaryFilesFields.BinaryID)));
            // Only BinaryID 1 passes BinaryID < 2, so Next gives 2.
            Assert.Equal(2, Convert.ToInt32(clsBinaryFilesFactory.Next(clsBinaryFiles.clsBinaryFilesFields.BinaryID, "BinaryID < 2")));
            Assert.Equal(big, clsBinaryFilesFactory.GetByPrimaryKey(new clsBinaryFilesKeys(1)).FileData);
            Assert.Empty(clsBinaryFilesFactory.GetByPrimaryKey(new clsBinaryFilesKeys(2)).FileData);

            Assert.True(clsBinaryFilesFactory.Update(new clsBinaryFiles { BinaryID = 2, FileData = new byte[] { 1, 2 } }));
            // The condition selects the row with BinaryID 1, and its 100000 bytes are replaced by
            // a single byte.
            Assert.True(clsBinaryFilesFactory.Update(new clsBinaryFiles { BinaryID = 1, FileData = new byte[] { 3 } }, "BinaryID = 1"));
            Assert.Equal(new byte[] { 3 }, clsBinaryFilesFactory.GetAllByField(clsBinaryFiles.clsBinaryFilesFields.BinaryID, 1).Single().FileData);
            // Binary IDs are ints here, unlike the byte IDs of clsType.
            Assert.Equal(new[] { 2, 1 }, clsBinaryFilesFactory.GetAllByCommand("BinaryID > 0", "BinaryID DESC").Select(f => f.BinaryID));
            Assert.Equal(new byte[] { 1, 2 }, clsBinaryFilesFactory.GetAllByCommand("BinaryID = 2").Single().FileData);
            Assert.Equal(2, clsBinaryFilesFactory.GetAll().Count);
            Assert.Equal(2, clsBinaryFilesFactory.GetAllDT().Rows.Count);
            Assert.Equal(new byte[] { 3 }, clsBinaryFilesFactory.GetAllByFieldDT(clsBinaryFiles.clsBinaryFilesFields.BinaryID, 1).Rows[0]["FileData"]);
            // DataTable cells come back boxed, and the int values compare equal to the expected
            // ints.
            Assert.Equal(2, clsBinaryFilesFactory.GetAllByCommandDT("BinaryID = 2").Rows[0]["BinaryID"]);
            Assert.Equal(1, clsBinaryFilesFactory.GetAllByCommandDT("", "BinaryID").Rows[0]["BinaryID"]);

            // The three Delete overloads again leave the table empty.
            Assert.True(clsBinaryFilesFactory.Delete(new clsBinaryFilesKeys(1)));
            Assert.True(clsBinaryFilesFactory.Delete(clsBinaryFiles.clsBinaryFilesFields.BinaryID, 2));
            Assert.True(clsBinaryFilesFactory.Insert(new clsBinaryFiles { BinaryID = 3, FileData = new byte[] { 9 } }));
            Assert.True(clsBinaryFilesFactory.Delete("BinaryID = 3"));
            Assert.Empty(clsBinaryFilesFactory.GetAll());
        }

        [Fact]
        public void XmlFilesFactoryWritesReadsAndDeletes()
        {
            // XML contents are kept as strings and read back unchanged.
            Assert.True(clsXmlFilesFactory.Insert(new clsXmlFiles { XmlID = 1, FileData = "<file name=\"a\" />" }));
            Assert.True(clsXmlFilesFactory.Insert(new clsXmlFiles { XmlID = 2, FileData = "<file name=\"b\" />" }));
            Assert.Equal(3, Convert.ToInt32(clsXmlFilesFactory.Next(clsXmlFiles.clsXmlFilesFields.XmlID)));
            // Only XmlID 1 matches, so Next gives 2.
            Assert.Equal(2, Convert.ToInt32(clsXmlFilesFactory.Next(clsXmlFiles.clsXmlFilesFields.XmlID, "XmlID = 1")));
            Assert.Equal("<file name=\"a\" />", clsXmlFilesFactory.GetByPrimaryKey(new clsXmlFilesKeys(1)).FileData);

            Assert.True(clsXmlFilesFactory.Update(new clsXmlFiles { XmlID = 2, FileData = "<file name=\"c\" />" }));
            // The conditional overload rewrites only the row that matches XmlID = 1.
            Assert.True(clsXmlFilesFactory.Update(new clsXmlFiles { XmlID = 1, FileData = "<file />" }, "XmlID = 1"));
            Assert.Equal("<file />", clsXmlFilesFactory.GetAllByField(clsXmlFiles.clsXmlFilesFields.XmlID, 1).Single().FileData);
            Assert.Equal(new[] { 2, 1 }, clsXmlFilesFactory.GetAllByCommand("XmlID > 0", "XmlID DESC").Select(f => f.XmlID));
            Assert.Equal("<file name=\"c\" />", clsXmlFilesFactory.GetAllByCommand("XmlID = 2").Single().FileData);
            Assert.Equal(2, clsXmlFilesFactory.GetAll().Count);
            Assert.Equal(2, clsXmlFilesFactory.GetAllDT().Rows.Count);
            Assert.Equal("<file />", clsXmlFilesFactory.GetAllByFieldDT(clsXmlFiles.clsXmlFilesFields.XmlID, 1).Rows[0]["FileData"]);
            Assert.Equal(2, clsXmlFilesFactory.GetAllByCommandDT("XmlID = 2").Rows[0]["XmlID"]);
            // With an empty condition ordered by XmlID, row 1 comes first.
            Assert.Equal(1, clsXmlFilesFactory.GetAllByCommandDT("", "XmlID").Rows[0]["XmlID"]);

            // By key, by field value and by condition, the table ends empty.
            Assert.True(clsXmlFilesFactory.Delete(new clsXmlFilesKeys(1)));
            Assert.True(clsXmlFilesFactory.Delete(clsXmlFiles.clsXmlFilesFields.XmlID, 2));
            Assert.True(clsXmlFilesFactory.Insert(new clsXmlFiles { XmlID = 3, FileData = "<x />" }));
            Assert.True(clsXmlFilesFactory.Delete("XmlID = 3"));
            Assert.Empty(clsXmlFilesFactory.GetAll());
        }

        [Fact]
        public void FileRowAndContentsInOneTransaction()
        {
            clsObject file = SqlServerFixture.NewObject("c.pdf");
            // The contents get no BinaryID; the insert fills it.
            var contents = new clsBinaryFiles { FileData = new byte[] { 1, 2, 3 } };
            // The insert writes the file row, takes the ID the database made for it, and gives
            // that ID to the contents as BinaryID.
            Assert.True(clsReminderFactory.Insert(file, contents));
            Assert.NotEqual(0, file.ID);
            Assert.Equal(file.ID, contents.BinaryID);
            Assert.Equal("c.pdf", clsObjectFactory.GetByPrimaryKey(new clsObjectKeys(file.ID)).FileName);
            Assert.Equal(new byte[] { 1, 2, 3 }, clsBinaryFilesFactory.GetByPrimaryKey(new clsBinaryFilesKeys(file.ID)).FileData);

            file.Size = "1 MB";
            contents.FileData = new byte[] { 4 };
            // Update rewrites both rows, which the two reads below confirm.
            Assert.True(clsReminderFactory.Update(file, contents));
            Assert.Equal("1 MB", clsObjectFactory.GetByPrimaryKey(new clsObjectKeys(file.ID)).Size);
            Assert.Equal(new byte[] { 4 }, clsBinaryFilesFactory.GetByPrimaryKey(new clsBinaryFilesKeys(file.ID)).FileData);
        }

        /// <summary>
        /// Each case is a write that breaks a rule, paired with the exact message. Several broken
        /// rules join with Environment.NewLine in the order the fields are checked: Size, then
        /// Komaki.
        /// </summary>
        public static IEnumerable<object[]> BrokenRules()
        {
            string nl = Environment.NewLine, long51 = new string('x', 51);
            yield return new object[] { (Func<bool>)(() => clsTypeFactory.Insert(new clsType { ID = 2 })), "Name cannot be null." };
            // 51 characters is one over the 50 allowed for Name.
            yield return new object[] { (Func<bool>)(() => clsTypeFactory.Update(new clsType { ID = 1, Name = long51 })), "Name cannot be greater then 50 characters." };
            yield return new object[] { (Func<bool>)(() => clsObjectFactory.Insert(new clsObject { IDMaster = 1, Size = long51, Komaki = long51 })),
                "Size cannot be greater then 50 characters." + nl + "Komaki cannot be greater then 50 characters." };
            // "1403/01/15 10:00:00" is 19 characters, over the 16 allowed for ModifiedTime.
            yield return new object[] { (Func<bool>)(() => clsObjectFactory.Update(new clsObject { IDMaster = 1, ModifiedTime = "1403/01/15 10:00:00" }, "IDMaster = 10")),
                "ModifiedTime cannot be greater then 16 characters." };
            // A null FileData breaks the rule on update just as it does on insert.
            yield return new object[] { (Func<bool>)(() => clsBinaryFilesFactory.Update(new clsBinaryFiles { BinaryID = 1 })), "FileData cannot be null." };
            yield return new object[] { (Func<bool>)(() => clsXmlFilesFactory.Insert(new clsXmlFiles { XmlID = 2 })), "FileData cannot be null." };
        }

        [Theory]
        [MemberData(nameof(BrokenRules))]
        public void BrokenRuleThrowsItsDescriptionAndWritesNothing(Func<bool> write, string description)
        {
            // One row in each table gives the updates that use a condition a row to hit, and gives
            // the snapshot data that a stray write would change.
            clsTypeFactory.Insert(new clsType { ID = 1, Name = "pdf" });
            clsObjectFactory.Insert(SqlServerFixture.NewObject("a.pdf"));
            clsBinaryFilesFactory.Insert(new clsBinaryFiles { BinaryID = 1, FileData = new byte[] { 1 } });
            clsXmlFilesFactory.Insert(new clsXmlFiles { XmlID = 1, FileData = "<a />" });
            string before = Snapshot();

            Assert.Equal(description, Assert.Throws<InvalidBusinessObjectException>(() => write()).Message);
            // An unchanged snapshot shows the failed write stored nothing.
            Assert.Equal(before, Snapshot());
        }

        static string Snapshot()
        {
            // Joins the checked fields of every row of all four tables with "|", with binary
            // contents written as Base64, so a change to any of them changes the string.
            return string.Join("|", clsTypeFactory.GetAll().Select(t => t.ID + t.Name)
                .Concat(clsObjectFactory.GetAll().Select(o => o.ID + o.FileName + o.Size + o.Komaki + o.ModifiedTime))
                .Concat(clsBinaryFilesFactory.GetAll().Select(f => f.BinaryID + Convert.ToBase64String(f.FileData)))
                .Concat(clsXmlFilesFactory.GetAll().Select(f => f.XmlID + f.FileData)));
        }
    }
}
