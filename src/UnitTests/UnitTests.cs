/*
 * Integration tests for the audit generator that run against a live SQL Server database. Each test
 * builds the base table Main, and sometimes Main2, with raw SQL. It then calls ExecuteAudit, which
 * loads DBHelper's table collections, generates an audit script for a target schema and runs it.
 * Finally it checks INFORMATION_SCHEMA for Audit_-prefixed tables and columns. Between runs a test
 * may reload the collections and change Audited flags in DBHelper.Tables; the next ExecuteAudit
 * call then passes Load false so those edits are still in place when GenerateOutput runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NUnit.Framework;
using Microsoft.Data.SqlClient;
using System.IO;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using AuditGen;

namespace UnitTests
{
    /// <summary>
    /// SetUp reassigns conn before every test and TearDown closes it, so each test works on its own
    /// open connection.
    /// </summary>
    [TestFixture]
    public class UnitTests
    {
        // Change these to your server
        public readonly string ConnString = Environment.GetEnvironmentVariable("AUDITGEN_CONNECTION") ?? "Server=sqlhost.example;Initial Catalog=testSandbox;Integrated Security=True;";
        /// <summary>
        /// Passed to GenerateOutput with the target schema. It matches the catalog in the fallback
        /// connection string but is not taken from AUDITGEN_CONNECTION, so the two must be kept in
        /// step when pointing the tests at another database.
        /// </summary>
        public readonly string DB = "testSandbox";

        [Test]
        public void BasicTest()
        {
            // Smallest case: a one-column int table audited into dbo with a fresh load must give
            // Audit_Main in dbo, carrying Col1.
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int")
            };
            createTable(tableName, schema, Columns);

            ExecuteAudit("dbo",true);
            AssertWhetherTableExists("Main", "dbo", true, true);
            AssertColumnExists("Main", "dbo", true, "Col1", true);
        }

        [Test]
        public void TestNonAuditableColumns()
        {
            string tableName = "Main";
            string schema = "dbo";
            // The timestamp, ntext, text and image columns are expected to be left out of
            // Audit_Main, while the int column is kept.
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("TS","timestamp"),
                new ColumnInfo("NT","ntext"),
                new ColumnInfo("T","text"),
                new ColumnInfo("img","image"),
            };
            createTable(tableName, schema, Columns);

            ExecuteAudit("dbo",true);
            AssertColumnExists("Main", "dbo", true, "Col1", true);
            AssertColumnExists("Main", "dbo", true, "NT", false);
            AssertColumnExists("Main", "dbo", true, "T", false);
            AssertColumnExists("Main", "dbo", true, "TS", false);
            AssertColumnExists("Main", "dbo", true, "img", false);
        }

        [Test]
        public void TestRemoveAddAuditColumns()
        {
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            ExecuteAudit("dbo",true);
            hardCodedHelperAssertColumnsExist1(true);

            // set the audit bit on Float to false.  Re-run the audit.
            DBHelper.LoadCollections(ConnString);
            // This flag is edited in memory after the reload. ExecuteAudit is called with Load
            // false because a reload would replace the edit before the script is generated.
            DBHelper.Tables[tableName]["flt"].Audited = false;
            ExecuteAudit("dbo",false);
            // flt must now be gone from Audit_Main in dbo, while Col1 and vc remain.
            hardCodedHelperAssertColumnsExist1(false);

            // Change the audit bit back, and re-run the audit
            DBHelper.LoadCollections(ConnString);
            // Turning the flag back on must bring flt back into the audit table.
            DBHelper.Tables[tableName]["flt"].Audited = true;
            ExecuteAudit("dbo",false);
            hardCodedHelperAssertColumnsExist1(true);
        }

        /// <summary>
        /// Try to add some columns that aren't compatable with the audit.
        /// </summary>
        [Test]
        public void TestAddBadColumns()
        {
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            ExecuteAudit("dbo",true);

            // The timestamp column is added after the first audit, and the reloaded rerun must not
            // carry it into Audit_Main.
            addColumn("Main", "dbo", "foo timestamp");
            ExecuteAudit("dbo",true);
            AssertColumnExists("Main", "dbo", true, "foo", false);
        }

        /// <summary>
        /// Try to add some columns that are compatable with the audit.
        /// </summary>
        [Test]
        public void TestAddGoodColumns()
        {
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            ExecuteAudit("dbo",true);

            addColumn("Main", "dbo", "foo int");

            DBHelper.LoadCollections(ConnString);
            // The new int column's flag is set by hand before a non-loading rerun, and the column
            // must then appear in Audit_Main.
            DBHelper.Tables[tableName]["foo"].Audited = true;

            ExecuteAudit("dbo",false);

            AssertColumnExists("Main", "dbo", true, "foo", true);
        }

        /// <summary>
        /// Try to add some columns that are compatable with the audit, ignoring
        /// the non-auditable ones.
        /// </summary>
        [Test]
        public void TestAddGoodAndBadColumns()
        {
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            ExecuteAudit("dbo",true);

            addColumn("Main", "dbo", "foo int");
            addColumn("Main", "dbo", "foo2 NText");
            addColumn("Main", "dbo", "foo3 Text");
            addColumn("Main", "dbo", "foo4 Image");

            DBHelper.LoadCollections(ConnString);
            // No audit runs here. The assertions check that reloading leaves the ntext, text and
            // image columns out of the table's keys altogether, even though they were declared as
            // NText, Text and Image.
            Assert.That(!DBHelper.Tables[tableName].ContainsKey("foo2"));
            Assert.That(!DBHelper.Tables[tableName].ContainsKey("foo3"));
            Assert.That(!DBHelper.Tables[tableName].ContainsKey("foo4"));
        }

        /// <summary>
        /// Try to add some columns that are compatable with the audit into
        /// a schema, should be auditable.
        /// </summary>
        [Test]
        public void TestAddGoodColumnsSchema()
        {
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            ExecuteAudit("dbo",true);

            addColumn("Main", "dbo", "foo int");
            addColumn("Main", "dbo", "foo2 varchar(30)");

            DBHelper.LoadCollections(ConnString);
            DBHelper.Tables[tableName]["foo"].Audited = true;

            // The target schema moves from dbo to audit, so Audit_Main is expected in the audit
            // schema with the newly flagged foo.
            ExecuteAudit("audit",false);

            AssertColumnExists("Main", "audit", true, "foo",true);
        }

        /// <summary>
        /// Change the data type of a field, audit should
        /// retain all data.
        /// </summary>
        [Test]
        public void TestChangeColumnType()
        {
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            ExecuteAudit("dbo",true);
            // Only the base table changes type here; the audit table keeps float until the next
            // run.
            alterColumn("Main", "dbo", "flt", "decimal(10, 3)");

            ExecuteAudit("dbo",true);
            // After a reloaded rerun in the same schema, the audit column must follow the base
            // column to decimal, and no float flt may remain.
            AssertColumnType("Main", "dbo", true, "flt", "decimal",true);
            AssertColumnType("Main", "dbo", true, "flt", "float",false);
        }

        /// <summary>
        /// Change the data type of a field, audit should
        /// retain all data.  Assert that schema version
        /// doesn't change
        /// </summary>
        [Test]
        public void TestChangeColumnAndSchemaType()
        {
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            ExecuteAudit("dbo",true);
            alterColumn("Main", "dbo", "flt", "decimal(10, 3)");

            // After the type change the audit is rerun into the audit schema. The new Audit_Main
            // must carry flt as decimal, and the dbo Audit_Main is expected to hold no flt of
            // either type.
            ExecuteAudit("audit",true);
            AssertColumnType("Main", "audit", true, "flt", "decimal",true);
            AssertColumnType("Main", "audit", true, "flt", "float",false);

            AssertColumnType("Main", "dbo", true, "flt", "float",false);
            AssertColumnType("Main", "dbo", true, "flt", "decimal",false);
        }

        [Test]
        public void TestSchemaAndAudit()
        {
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            ExecuteAudit("dbo",true);

            DBHelper.LoadCollections(ConnString);
            DBHelper.Tables[tableName]["flt"].Audited = false;

            // flt is switched off while the audit moves into the audit schema, so the new table
            // must lack flt.
            ExecuteAudit("audit",false);

            AssertColumnExists("Main", "audit", true, "flt",false);
        }


        [Test]
        public void TestChangeColumnAndSchemaAndAudit()
        {
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            ExecuteAudit("dbo",true);
            alterColumn("Main", "dbo", "flt", "decimal(10, 3)");

            DBHelper.LoadCollections(ConnString);
            // Three changes meet in one run: flt changes type, vc is switched off, and the audit
            // moves from dbo to audit.
            DBHelper.Tables[tableName]["vc"].Audited = false;

            ExecuteAudit("audit",false);
            AssertColumnType("Main", "audit", true, "flt", "decimal",true);
            AssertColumnType("Main", "audit", true, "flt", "float",false);

            AssertColumnType("Main", "dbo", true, "flt", "float",false);
            AssertColumnType("Main", "dbo", true, "flt", "decimal",false);
            // vc must be absent in both schemas, including the dbo table from the first run.
            AssertColumnExists("Main", "dbo", true, "vc", false);
            AssertColumnExists("Main", "audit", true, "vc", false);
        }


        [Test]
        public void TestKillAuditTable1Table()
        {
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            ExecuteAudit("dbo",true);

            DBHelper.LoadCollections(ConnString);
            foreach (String k in DBHelper.Tables["Main"].Keys)
            {
                DBHelper.Tables["Main"][k].Audited = false;
            }

            // With every Main column switched off, no Audit_Main may remain in either schema, so
            // the dbo table from the earlier run must be removed.
            ExecuteAudit("audit",false);
            AssertWhetherTableExists("Main", "audit", true, false);
            AssertWhetherTableExists("Main", "dbo", true, false);
        }

        [Test]
        public void TestNoAudit()
        {
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            DBHelper.LoadCollections(ConnString);
            foreach (String k in DBHelper.Tables["Main"].Keys)
            {
                DBHelper.Tables["Main"][k].Audited = false;
            }

            // Same expectation with no earlier audit run: switching everything off must create
            // nothing.
            ExecuteAudit("audit",false);
            AssertWhetherTableExists("Main", "audit", true, false);
            AssertWhetherTableExists("Main", "dbo", true, false);
        }

        [Test]
        public void TestAuditOne()
        {
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            tableName = "Main2";
            schema = "dbo";
            Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            DBHelper.LoadCollections(ConnString);
            foreach (String k in DBHelper.Tables["Main"].Keys)
            {
                DBHelper.Tables["Main"][k].Audited = false;
            }

            // Only Main's flags are cleared and Main2's stay as loaded, so the test expects only
            // Audit_Main2, in the audit schema.
            ExecuteAudit("audit",false);

            AssertWhetherTableExists("Main", "audit", true, false);
            AssertWhetherTableExists("Main", "dbo", true, false);

            AssertWhetherTableExists("Main2", "audit", true, true);
            AssertWhetherTableExists("Main2", "dbo", true, false);
        }

        [Test]
        public void TestAuditNone()
        {
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            tableName = "Main2";
            schema = "dbo";
            Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            DBHelper.LoadCollections(ConnString);
            foreach (String k in DBHelper.Tables["Main"].Keys)
            {
                DBHelper.Tables["Main"][k].Audited = false;
            }

            foreach (String k in DBHelper.Tables["Main2"].Keys)
            {
                DBHelper.Tables["Main2"][k].Audited = false;
            }

            // Both tables have every flag cleared, so no audit table is expected for either in the
            // audit or dbo schema.
            ExecuteAudit("audit",false);
            AssertWhetherTableExists("Main", "audit", true, false);
            AssertWhetherTableExists("Main", "dbo", true, false);

            AssertWhetherTableExists("Main2", "audit", true, false);
            AssertWhetherTableExists("Main2", "dbo", true, false);
        }

        [Test]
        public void TestBackAndForth()
        {
            string tableName = "Main";
            string schema = "dbo";
            var Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            tableName = "Main2";
            schema = "dbo";
            Columns = new ColumnInfo[]{
                new ColumnInfo("Col1","int"),
                new ColumnInfo("vc","varchar",50),
                new ColumnInfo("flt","float")
            };
            createTable(tableName, schema, Columns);

            DBHelper.LoadCollections(ConnString);
            foreach (String k in DBHelper.Tables["Main"].Keys)
            {
                DBHelper.Tables["Main"][k].Audited = false;
            }

            ExecuteAudit("audit",false);

            // After the first run only Audit_Main2 exists, in the audit schema.
            hardCodedHelperAssertTablesExist1("audit", false, false, true, false);

            // Try again
            DBHelper.LoadCollections(ConnString);
            // A reload and rerun with no flag changes must leave the same set of tables.
            ExecuteAudit("audit",false);
            hardCodedHelperAssertTablesExist1("audit", false, false, true, false);

            // Check back (to the old schema) and see if our columns made it over
            hardCodedLoadSetAndAudit("vc", true, "audit");
            hardCodedHelperAssertTablesExist1("audit", true, false, true, false);
            hardCodedHelperAssertColumnsExist2("audit", false, true, false);

            // The base table is cleared before the audit table, so any audit rows written by that
            // delete are also removed before counting.
            clearTable("Main", false);
            clearTable("Main", true);
            insertIntoTable("Main", 1, 1.2f, "asd");
            // With only vc audited, the insert gives one audit row. The Col1 and flt updates leave
            // the count at 1, and only the vc update raises it by two, to 3.
            Assert.AreEqual(1, rowCount("Main", true));
            // This update moves Col1 from 1 to 2, so the later updates key on 2.
            updateTable("Main", "col1", 1, 2, null, null);
            Assert.AreEqual(1, rowCount("Main", true));
            updateTable("Main", "col1", 2, null, 3.4f, null);
            Assert.AreEqual(1, rowCount("Main", true));
            updateTable("Main", "col1", 2, null, null, "sdf");
            Assert.AreEqual(3, rowCount("Main", true));

            // Flip back again
            hardCodedLoadSetAndAudit("flt", true, "audit");
            hardCodedHelperAssertTablesExist1("audit", true, false, true, false);
            // flt is now audited too, so the flt and vc updates each add two rows: 1, 1, 3, 5.
            hardCodedHelperAssertColumnsExist2("audit", false, true, true);

            clearTable("Main", false);
            clearTable("Main", true);
            insertIntoTable("Main", 1, 1.2f, "asd");
            Assert.AreEqual(1, rowCount("Main", true));
            updateTable("Main", "col1", 1, 2, null, null);
            Assert.AreEqual(1, rowCount("Main", true));
            updateTable("Main", "col1", 2, null, 3.4f, null);
            Assert.AreEqual(3, rowCount("Main", true));
            updateTable("Main", "col1", 2, null, null, "sdf");
            Assert.AreEqual(5, rowCount("Main", true));

            // Flip back agin (and flip back the schema)
            hardCodedLoadSetAndAudit("Col1", true, "audit3");
            hardCodedHelperAssertTablesExist1("audit3", true, false, true, false);
            // Col1 is switched on and the audit moves to audit3. All three updates now count,
            // giving 1, 3, 5, 7.
            hardCodedHelperAssertColumnsExist2("audit3", true, true, true);

               
            clearTable("Main", false);
            clearTable("Main", true);
            insertIntoTable("Main", 1, 1.2f, "asd");
            Assert.AreEqual(1, rowCount("Main", true));
            updateTable("Main", "col1", 1, 2, null, null);
            Assert.AreEqual(3, rowCount("Main", true));
            updateTable("Main", "col1", 2, null, 3.4f, null);
            Assert.AreEqual(5, rowCount("Main", true));
            updateTable("Main", "col1", 2, null, null, "sdf");
            Assert.AreEqual(7, rowCount("Main", true));

            // Use a different schema, and flip bit on col1 (less data)
            DBHelper.LoadCollections(ConnString);
            // Col1 is switched off again and every Main2 column is switched off, with target junk.
            // Audit_Main keeps vc and flt, and Audit_Main2 is expected nowhere in junk.
            DBHelper.Tables["Main"]["Col1"].Audited = false;
            foreach (String k in DBHelper.Tables["Main2"].Keys)
            {
                DBHelper.Tables["Main2"][k].Audited = false;
            }
            ExecuteAudit("junk",false);

            hardCodedHelperAssertTablesExist1("junk", true, false, false, false);
            hardCodedHelperAssertColumnsExist2("junk", false, true, true);

            clearTable("Main", false);
            clearTable("Main", true);
            insertIntoTable("Main", 1, 1.2f, "asd");
            Assert.AreEqual(1, rowCount("Main", true));
            updateTable("Main", "col1", 1, 2, null, null);
            Assert.AreEqual(1, rowCount("Main", true));
            updateTable("Main", "col1", 2, null, 3.4f, null);
            Assert.AreEqual(3, rowCount("Main", true));
            updateTable("Main", "col1", 2, null, null, "sdf");
            Assert.AreEqual(5, rowCount("Main", true));

            // Flip off a column, and add a new table
            DBHelper.LoadCollections(ConnString);
            DBHelper.Tables["Main"]["flt"].Audited = false;
            DBHelper.Tables["Main2"]["flt"].Audited = true;
            // flt moves from Main to Main2, with target junk2. Audit_Main keeps only vc and
            // Audit_Main2 only flt, so only the vc update adds rows: 1, 1, 1, 3.
            ExecuteAudit("junk2",false);
            hardCodedHelperAssertTablesExist1("junk2", true, false, true, false);
            hardCodedHelperAssertColumnsExist2("junk2", false, true, false);
            hardCodedHelperAssertColumnsExist2("Main2", "junk2", false, false, true);

            clearTable("Main", false);
            clearTable("Main", true);
            insertIntoTable("Main", 1, 1.2f, "asd");
            Assert.AreEqual(1, rowCount("Main", true));
            updateTable("Main", "col1", 1, 2, null, null);
            Assert.AreEqual(1, rowCount("Main", true));
            updateTable("Main", "col1", 2, null, 3.4f, null);
            Assert.AreEqual(1, rowCount("Main", true));
            updateTable("Main", "col1", 2, null, null, "sdf");
            Assert.AreEqual(3, rowCount("Main", true));


            // Flip both off
            DBHelper.LoadCollections(ConnString);
            DBHelper.Tables["Main"]["vc"].Audited = false;
            DBHelper.Tables["Main2"]["flt"].Audited = false;
            // Main's last audited column and Main2's only flagged column are switched off. Back in
            // the audit schema, no Audit_ table or column is expected.
            ExecuteAudit("audit",false);
            hardCodedHelperAssertTablesExist1("audit", false, false, false, false);
            hardCodedHelperAssertColumnsExist2("audit", false, false, false);
            hardCodedHelperAssertColumnsExist2("Main2", "audit", false, false, false);
        }

        #region Helpers

        /// <summary>
        /// Reloads, sets one flag on Main, then audits without reloading so the flag is used. Each
        /// call starts from the database's current state, not from earlier in-memory edits.
        /// </summary>
        private void hardCodedLoadSetAndAudit(string col, bool val, string schema)
        {
            DBHelper.LoadCollections(ConnString);
            DBHelper.Tables["Main"][col].Audited = val;
            ExecuteAudit(schema, false);
        }

        /// <summary>
        /// Expected columns of Audit_Main in dbo: Col1 and vc always, and flt only when fltAudited
        /// is true.
        /// </summary>
        private void hardCodedHelperAssertColumnsExist1(bool fltAudited)
        {
            AssertColumnExists("Main", "dbo", true, "Col1", true);
            AssertColumnExists("Main", "dbo", true, "vc", true);
            AssertColumnExists("Main", "dbo", true, "flt", fltAudited);
        }

        /// <summary>
        /// Overload that fixes the table to Main.
        /// </summary>
        private void hardCodedHelperAssertColumnsExist2(string schema, bool Col1, bool vc, bool flt)
        {
            hardCodedHelperAssertColumnsExist2("Main", schema, Col1, vc, flt);
        }

        /// <summary>
        /// Checks Col1, vc and flt in Audit_&lt;table&gt; of the given schema; each flag says
        /// whether that column must be present.
        /// </summary>
        private void hardCodedHelperAssertColumnsExist2(string table, string schema, bool Col1, bool vc, bool flt)
        {
            AssertColumnExists(table, schema, true, "vc", vc);
            AssertColumnExists(table, schema, true, "Col1", Col1);
            AssertColumnExists(table, schema, true, "flt", flt);
        }

        /// <summary>
        /// Checks Audit_Main and Audit_Main2 both in goodSchema and in dbo. Every call here passes
        /// a schema other than dbo, so the four checks cover four distinct tables.
        /// </summary>
        private void hardCodedHelperAssertTablesExist1(string goodSchema, bool MainGood, bool MainDBO, bool Main2Good, bool Main2dbo)
        {
            AssertWhetherTableExists("Main", goodSchema, true, MainGood);
            AssertWhetherTableExists("Main", "dbo", true, MainDBO);
            AssertWhetherTableExists("Main2", goodSchema, true, Main2Good);
            AssertWhetherTableExists("Main2", "dbo", true, Main2dbo);
        }

        /// <summary>
        /// Counts INFORMATION_SCHEMA.TABLES rows for the name and schema, where audit true adds the
        /// prefix (Main becomes Audit_Main). A count of exactly 1 means the table is present.
        /// </summary>
        public void AssertWhetherTableExists(string tableName, string schema, bool audit, bool exists)
        {
            Assert.AreEqual(exists, 1 == (int)ExecScalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @table AND TABLE_SCHEMA = @schema",
                new SqlParameter("@table", (audit ? "Audit_" : "") + tableName),
                new SqlParameter("@schema", schema)));
        }
        /// <summary>
        /// Same pattern one level down: the column is present when exactly one row matches the
        /// table, schema and column.
        /// </summary>
        public void AssertColumnExists(string tableName, string schema, bool audit, string columnName, bool exists)
        {
            Assert.AreEqual(exists, 1 ==
                (int)ExecScalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @table AND TABLE_SCHEMA = @schema AND COLUMN_NAME = @column",
                new SqlParameter("@table", (audit ? "Audit_" : "") + tableName),
                new SqlParameter("@schema", schema),
                new SqlParameter("@column", columnName)));
        }

        /// <summary>
        /// Adds a DATA_TYPE filter, so it tests the column's type rather than just its presence.
        /// DATA_TYPE holds the bare type name, so decimal(10, 3) is matched as "decimal".
        /// </summary>
        public void AssertColumnType(string tableName, string schema, bool audit, string columnName, string dataType, bool exists)
        {
            Assert.AreEqual(exists, 1 ==
                (int)ExecScalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @table AND TABLE_SCHEMA = @schema AND COLUMN_NAME = @column AND DATA_TYPE = @dataType",
                new SqlParameter("@table", (audit ? "Audit_" : "") + tableName),
                new SqlParameter("@schema", schema),
                new SqlParameter("@column", columnName),
                new SqlParameter("@dataType", dataType)));
        }
        #endregion

        #region Pre/Post cleanup
        /// <summary>
        /// Runs before every test. It opens the connection first, because WipeTable queries through
        /// it, then drops any leftover Main and Main2 tables and their audit tables.
        /// </summary>
        [SetUp]
        public void Clear()
        {
            conn = new SqlConnection(ConnString);
            conn.Open();
            WipeTable("Main");
            WipeTable("Main2");
        }

        /// <summary>
        /// Drops the base table, then its Audit_ table. A table that is not found yields empty SQL,
        /// which ExecNonQuery skips.
        /// </summary>
        private void WipeTable(string tableName)
        {
            ExecNonQuery(killTable(tableName, false));
            ExecNonQuery(killTable(tableName, true));
        }

        [TearDown]
        public void CleanUp()
        {
            // Runs after every test and closes the connection SetUp opened.
            conn.Close();
        }

        #endregion

        /// <summary>
        /// Set in Clear for each test. Every SQL helper here and the SMO Server in ExecuteAudit use
        /// it; DBHelper.LoadCollections is given ConnString instead.
        /// </summary>
        SqlConnection conn;

        private void createTable(string name, string schema, params ColumnInfo[] Columns)
        {
            // Create a Main table
            string commText = String.Format("CREATE TABLE {0}(", DBHelper.getFullTableName(name, schema));
            for (int i = 0; i < Columns.Length; i++)
            {
                // The column definitions are joined with commas after the full table name; two
                // columns give CREATE TABLE <name>(def1,def2).
                commText += (i == 0 ? "" : ",") + Columns[i].GetDefinition();
            }
            commText += ")";
            ExecNonQuery(commText);
        }

        private void addColumn(string table, string schema, string columnDecl)
        {
            // columnDecl is inserted as raw SQL: "foo int" gives ALTER TABLE [dbo].[Main] ADD foo
            // int, and a length can ride along, as in varchar(30).
            string commText = String.Format("ALTER TABLE [{0}].[{1}] ADD {2}", schema, table, columnDecl);
            ExecNonQuery(commText);
        }

        private void alterColumn(String tblname, String schema, String col, String newDef)
        {
            // newDef is inserted verbatim, such as "decimal(10, 3)", so it can carry precision and
            // scale.
            string commText = String.Format("ALTER TABLE {0} ALTER COLUMN [{1}] {2}", DBHelper.getFullTableName(tblname, schema), col, newDef);
            ExecNonQuery(commText);
        }

        /// <summary>
        /// Get SQL to kill a table, with or without audit
        /// </summary>
        /// <param name="Name">Table name</param>
        /// <param name="audit">audit table?</param>
        /// <returns>SQL to kill it</returns>
        private String killTable(string Name, bool audit)
        {
            // The schema is found by looking the name up, so callers need not know which schema an
            // earlier run used.
            string tblName = (audit ? "Audit_" : "") + Name;
            string schema = getTableSchema(tblName, audit);
            if (!String.IsNullOrEmpty(schema))
            {
                // Single quotes are doubled for the string literal, and closing brackets are
                // doubled for the bracketed identifiers.
                return String.Format("IF EXISTS(SELECT * FROM sysobjects WHERE name = '{0}') DROP TABLE [{1}].[{2}]",
                    tblName.Replace("'", "''"), schema.Replace("]", "]]"), tblName.Replace("]", "]]"));
            }
            else
            {
                // Empty text means the table was not found, and ExecNonQuery treats it as nothing
                // to do.
                return "";
            }
        }

        private String getTableSchema(String table, bool audit)
        {
            string commText = "SELECT TABLE_SCHEMA FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @table";
            // ExecuteScalar returns the first column of the first row, or null when there are
            // none. If the name exists in several schemas, only one of them comes back.
            object ret = ExecScalar(commText, new SqlParameter("@table", table));
            if (ret != DBNull.Value && ret != null)
                return ret.ToString();
            else
                return "";
        }

        private void clearTable(string Name, bool audit)
        {
            string tblName = (audit ? "Audit_" : "") + Name;
            // The schema is looked up rather than passed, so this works on audit tables in
            // whichever schema the last run used.
            string commText = String.Format("DELETE FROM {0}.{1}", getTableSchema(tblName, audit),tblName);
            ExecNonQuery(commText);
        }

        private void insertIntoTable(string Name, int? col1, float? flt, string vc)
        {
            SqlCommand cmd = conn.CreateCommand();
            // Col1, flt and vc must all exist on the base table; a null argument is sent as
            // DBNull, so that column is set to NULL.
            cmd.CommandText = String.Format("INSERT INTO {0}.{1} (Col1, flt, vc) VALUES (@col1, @flt, @vc)",getTableSchema(Name, false),Name);
            cmd.Connection = conn;
            if (col1.HasValue)
                cmd.Parameters.AddWithValue("@col1", col1.Value);
            else
                cmd.Parameters.AddWithValue("@col1", DBNull.Value);

            if (flt.HasValue)
                cmd.Parameters.AddWithValue("@flt", flt.Value);
            else
                cmd.Parameters.AddWithValue("@flt", DBNull.Value);

            if (vc != null)
                cmd.Parameters.AddWithValue("@vc", vc);
            else
                cmd.Parameters.AddWithValue("@vc", DBNull.Value);

            cmd.ExecuteNonQuery();
        }

        private void updateTable(string Name, string keyCol, object keyVal, int? col1, float? flt, string vc)
        {
            // Only non-null arguments become SET assignments. The comma goes before flt when Col1
            // was set, and before vc when either was. For example, key 1 with col1 2 gives UPDATE
            // Main SET Col1 = @col1 WHERE col1 = @keyVal; every call here sets exactly one column.
            String commText = "UPDATE " + Name + " SET ";
            SqlCommand cmd = conn.CreateCommand();
            if (col1.HasValue)
                commText += " Col1 = @col1 ";
            if (flt.HasValue)
                commText += (col1.HasValue ? ", " : "") + " flt = @flt ";
            if (vc != null)
                commText += (col1.HasValue || flt.HasValue ? ", " : "") + " vc = @vc ";

            commText += String.Format(" WHERE {0} = @keyVal", keyCol);

            cmd.Connection = conn;
            // SqlClient binds parameters by name, so their order here does not have to follow the
            // SET clause.
            cmd.Parameters.AddWithValue("@keyVal", keyVal);
            if (flt.HasValue)
                cmd.Parameters.AddWithValue("@flt", flt.Value);
            if (col1.HasValue)
                cmd.Parameters.AddWithValue("@col1", col1.Value);
            if (vc != null)
                cmd.Parameters.AddWithValue("@vc", vc);

            cmd.CommandText = commText;
            cmd.ExecuteNonQuery();
        }

        private int rowCount(string table, bool audit)
        {
            // Looks up the schema the same way clearTable does, so it counts the audit table
            // wherever the latest run placed it.
            return (int)ExecScalar(String.Format("SELECT COUNT(*) FROM {0}.{1}",
                getTableSchema((audit ? "Audit_" : "") + table, audit),
                (audit ? "Audit_" : "") + table));
        }

        private void ExecNonQuery(string commText)
        {
            // This skip is what lets killTable return empty text for tables that do not exist.
            if(String.IsNullOrEmpty(commText)) return;
            SqlCommand cmd = new SqlCommand(commText, conn);
            cmd.ExecuteNonQuery();
        }

        private object ExecScalar(string commText, params SqlParameter[] parameters)
        {
            SqlCommand cmd = new SqlCommand(commText, conn);
            // With no parameters passed, the query runs as plain text.
            cmd.Parameters.AddRange(parameters);
            return cmd.ExecuteScalar();
        }

        private void ExecuteAudit(string dbSchema, bool Load)
        {
            // Load true refreshes DBHelper's collections from the database. Load false keeps any
            // flags the caller has set since the last load.
            if (Load)
            {
                DBHelper.LoadCollections(ConnString);
            }

            StringBuilder sb = new StringBuilder();
            StringWriter output = new StringWriter(sb);
            // The generated script is collected in sb through the StringWriter and run as one text
            // below.
            DBHelper.GenerateOutput(output, DB, dbSchema);

            // The script runs through SMO's ServerConnection on the same connection. Its
            // ExecuteNonQuery accepts scripts split into batches with GO, which a plain SqlCommand
            // does not.
            Server server = new Server(new ServerConnection(conn));
            server.ConnectionContext.ExecuteNonQuery(sb.ToString());
        }
    }
}
