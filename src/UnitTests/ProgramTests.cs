/*
 * Runs the program end to end against the database in Settings. With no arguments it must return
 * non-zero. Otherwise it generates and runs the script twice for a scratch table, first into dbo
 * and then into audit. Between the two runs an insert gives the audit table one row, and the test
 * checks that the row survives the move to the new schema. The cleanup drops the audit table from
 * either schema.
 */
using System;
using System.IO;
using NUnit.Framework;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using AuditGen;

namespace UnitTests
{
    [TestFixture]
    public class ProgramTests
    {
        private readonly UnitTests Settings = new UnitTests();

        [Test]
        public void TestStart()
        {
            Assert.AreNotEqual(0, Program.Main(new string[0]));

            using (SqlConnection conn = new SqlConnection(Settings.ConnString))
            {
                conn.Open();
                ExecScript(conn, "CREATE TABLE [dbo].[Started]([Col1] int)");
                try
                {
                    ExecScript(conn, Start("dbo"));
                    ExecScript(conn, "INSERT INTO [dbo].[Started] ([Col1]) VALUES (1)");

                    // The audit table is moved to the new schema with the history it holds.
                    string script = Start("audit");
                    StringAssert.Contains("[audit].[Audit_Started]", script);
                    ExecScript(conn, script);
                    // A count of 1 shows the second script transferred the existing table rather
                    // than creating an empty one.
                    Assert.AreEqual(1, new SqlCommand("SELECT COUNT(*) FROM [audit].[Audit_Started]", conn).ExecuteScalar());
                }
                finally
                {
                    ExecScript(conn, "IF OBJECT_ID(N'[audit].[Audit_Started]') IS NOT NULL DROP TABLE [audit].[Audit_Started]");
                    ExecScript(conn, "IF OBJECT_ID(N'[dbo].[Audit_Started]') IS NOT NULL DROP TABLE [dbo].[Audit_Started]");
                    ExecScript(conn, "DROP TABLE [dbo].[Started]");
                }
            }
        }

        /// <summary>
        /// Runs the program as its start does and returns what it writes to standard output.
        /// </summary>
        private string Start(string schema)
        {
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.AreEqual(0, Program.Main(new[] { Settings.ConnString, Settings.DB, schema }));
            }
            finally
            {
                // Restored even when the assertion fails, so later output still reaches the real
                // console.
                Console.SetOut(stdout);
            }
            return output.ToString();
        }

        private void ExecScript(SqlConnection conn, string script)
        {
            // Goes through SMO, whose ExecuteNonQuery accepts the GO lines in the generated
            // script.
            new Server(new ServerConnection(conn)).ConnectionContext.ExecuteNonQuery(script);
        }
    }
}
