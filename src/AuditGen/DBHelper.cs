/*
 * Reads every table's columns and their stored Audited choices from a SQL Server database into
 * static collections, then writes a T-SQL script that creates, alters or drops an Audit_ table for
 * each table and re-creates its trigger. LoadCollections must run before GenerateOutput, because
 * only the load fills Tables, AuditTables, Schemas and StoredChoices. Each load replaces all four
 * collections. The script stores each column's choice back as an extended property, and the next
 * load reads it. A choice therefore carries from run to run, and a column with no stored choice
 * counts as audited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace AuditGen
{
    /// <summary>
    /// Loads the tables and columns of a database and writes the T-SQL script that keeps an
    /// audit table and a trigger for each of them.
    /// </summary>
    public static class DBHelper
    {
        /// <summary>
        /// Used both to recognise audit tables on load and to name them in the script, so a table
        /// whose name starts with it is filed as an audit table and is never audited itself.
        /// </summary>
        private const string AuditPrefix = "Audit_";
        /// <summary>
        /// The extended property read on load and written by the script for every column, with a
        /// value of 1 for audited and 0 otherwise.
        /// </summary>
        private const string AuditedProperty = "Audited";

        /// <summary>
        /// Table name, then column name, to the column. Audit tables are not in it.
        /// </summary>
        public static Dictionary<string, Dictionary<string, ColumnInfo>> Tables;

        // The Audit_ tables that the load found, by the name of the table they audit.
        private static Dictionary<string, Dictionary<string, ColumnInfo>> AuditTables;
        // The schema of each table and Audit_ table that the load found, by its own name.
        private static Dictionary<string, string> Schemas;
        // The columns that already hold a stored choice.
        private static HashSet<ColumnInfo> StoredChoices;
        // The columns an audit table holds beside the audited ones.
        private static readonly string[] HistoryColumns = { "AuditAction", "AuditDate" };

        /// <summary>
        /// Works in two passes over one open connection: first all columns from
        /// INFORMATION_SCHEMA.COLUMNS, then the Audited property of each loaded table's columns.
        /// The first reader is closed by its using before the second pass sends commands.
        /// </summary>
        public static void LoadCollections(string connectionString)
        {
            // Recreated on every call, with case-insensitive keys, so names returned by the
            // property query still match.
            Tables = new Dictionary<string, Dictionary<string, ColumnInfo>>(StringComparer.OrdinalIgnoreCase);
            AuditTables = new Dictionary<string, Dictionary<string, ColumnInfo>>(StringComparer.OrdinalIgnoreCase);
            Schemas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            StoredChoices = new HashSet<ColumnInfo>();
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                SqlCommand columns = new SqlCommand("SELECT TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE FROM INFORMATION_SCHEMA.COLUMNS", conn);
                using (SqlDataReader reader = columns.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string table = reader.GetString(1), name = reader.GetString(2), type = reader.GetString(3);
                        // Columns of these types are skipped, so they never reach an audit table,
                        // a trigger or a stored choice.
                        if (type == "text" || type == "ntext" || type == "image")
                            continue;
                        // For Audit_Orders the columns go into AuditTables under Orders, but its
                        // schema is kept under Audit_Orders, which is the key GenerateOutput uses
                        // to look it up again.
                        bool audit = table.StartsWith(AuditPrefix, StringComparison.OrdinalIgnoreCase);
                        var collection = audit ? AuditTables : Tables;
                        string key = audit ? table.Substring(AuditPrefix.Length) : table;
                        if (!collection.ContainsKey(key))
                        {
                            collection[key] = new Dictionary<string, ColumnInfo>(StringComparer.OrdinalIgnoreCase);
                            Schemas[table] = reader.GetString(0);
                        }
                        // For decimal and numeric, precision and scale go into the type text, as
                        // decimal(10,2) with no Length. Other types keep the reported length (50
                        // for varchar(50), -1 for varchar(max)), or no length when it is null.
                        collection[key][name] = type == "decimal" || type == "numeric" ? new ColumnInfo(name, String.Format("{0}({1},{2})", type, reader[5], reader[6]))
                            : reader.IsDBNull(4) ? new ColumnInfo(name, type)
                            : new ColumnInfo(name, type, Convert.ToInt32(reader[4]));
                    }
                }

                foreach (string table in Tables.Keys)
                {
                    SqlCommand choices = new SqlCommand("SELECT objname, value FROM fn_listextendedproperty(@name, 'SCHEMA', @schema, 'TABLE', @table, 'COLUMN', default)", conn);
                    choices.Parameters.AddWithValue("@name", AuditedProperty);
                    choices.Parameters.AddWithValue("@schema", Schemas[table]);
                    choices.Parameters.AddWithValue("@table", table);
                    using (SqlDataReader reader = choices.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ColumnInfo column;
                            // A property on a column that the load skipped, such as a text column,
                            // finds no entry and is ignored.
                            if (Tables[table].TryGetValue(reader.GetString(0), out column))
                            {
                                // Any nonzero value counts as audited. Recording the column makes
                                // GenerateOutput update the property rather than add it again.
                                column.Audited = Convert.ToInt32(reader[1]) != 0;
                                StoredChoices.Add(column);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Arguments come as name, then schema: ("Orders", "dbo") gives [dbo].[Orders].
        /// </summary>
        public static string getFullTableName(string name, string schema)
        {
            return Quote(schema) + "." + Quote(name);
        }

        /// <summary>
        /// Writes the script, batches split by GO lines, that brings every loaded table's audit
        /// table and trigger in line with its columns' Audited choices.
        /// </summary>
        public static void GenerateOutput(TextWriter output, string database, string schema)
        {
            output.WriteLine("USE " + Quote(database));
            output.WriteLine("GO");
            // CREATE SCHEMA must be the only statement in its batch, so it runs through EXEC,
            // which lets the IF skip it when the schema already exists.
            output.WriteLine("IF SCHEMA_ID({0}) IS NULL EXEC({1})", Literal(schema), Literal("CREATE SCHEMA " + Quote(schema)));
            output.WriteLine("GO");
            foreach (var table in Tables)
            {
                string tableSchema = Schemas[table.Key];
                // The trigger stays in the source table's own schema; only the audit table goes to
                // the schema argument.
                string trigger = getFullTableName(table.Key + "_Audit", tableSchema);
                string auditTable = getFullTableName(AuditPrefix + table.Key, schema);
                // A timestamp can't be written to, so it never reaches an audit table.
                List<ColumnInfo> audited = table.Value.Values.Where(c => c.Audited && c.Type != "timestamp").ToList();

                // Dropped on every run and re-created below only when some column is audited, so a
                // table with nothing left to audit ends with no trigger.
                output.WriteLine("IF OBJECT_ID({0}) IS NOT NULL DROP TRIGGER {1}", Literal(trigger), trigger);
                Dictionary<string, ColumnInfo> found;
                if (AuditTables.TryGetValue(table.Key, out found))
                {
                    string foundSchema = Schemas[AuditPrefix + table.Key];
                    string foundTable = getFullTableName(AuditPrefix + table.Key, foundSchema);
                    if (audited.Count == 0)
                    {
                        // With nothing audited, the audit table is dropped together with its
                        // history.
                        output.WriteLine("DROP TABLE " + foundTable);
                    }
                    else
                    {
                        // The table is moved first, so the ALTER statements below can name it by
                        // its target-schema name.
                        if (!String.Equals(foundSchema, schema, StringComparison.OrdinalIgnoreCase))
                            output.WriteLine("ALTER SCHEMA {0} TRANSFER {1}", Quote(schema), foundTable);
                        foreach (ColumnInfo column in found.Values)
                        {
                            // AuditAction and AuditDate are kept; any other column that is no
                            // longer audited is dropped.
                            if (!HistoryColumns.Contains(column.Name) && !audited.Any(c => String.Equals(c.Name, column.Name, StringComparison.OrdinalIgnoreCase)))
                                output.WriteLine("ALTER TABLE {0} DROP COLUMN {1}", auditTable, Quote(column.Name));
                        }
                        foreach (ColumnInfo column in audited)
                        {
                            ColumnInfo old;
                            // Columns are compared by full definition: an audit varchar(20)
                            // against a source varchar(50) gives ALTER COLUMN with varchar(50).
                            // Audit columns are always nullable.
                            if (!found.TryGetValue(column.Name, out old))
                                output.WriteLine("ALTER TABLE {0} ADD {1} NULL", auditTable, column.GetDefinition());
                            else if (old.GetDefinition() != column.GetDefinition())
                                output.WriteLine("ALTER TABLE {0} ALTER COLUMN {1} NULL", auditTable, column.GetDefinition());
                        }
                    }
                }
                else if (audited.Count > 0)
                {
                    output.WriteLine("CREATE TABLE {0} ([AuditAction] char(1) NOT NULL, [AuditDate] datetime NOT NULL DEFAULT GETDATE(), {1})",
                        auditTable, String.Join(", ", audited.Select(c => c.GetDefinition() + " NULL")));
                }
                // Ends the batch, because the CREATE TRIGGER below must start a batch of its own.
                output.WriteLine("GO");

                if (audited.Count > 0)
                {
                    // An insert or a delete writes its rows; an update writes the old and the new
                    // rows only when it sets an audited column.
                    string names = String.Join(", ", audited.Select(c => Quote(c.Name)));
                    output.WriteLine("CREATE TRIGGER {0} ON {1} AFTER INSERT, UPDATE, DELETE AS", trigger, getFullTableName(table.Key, tableSchema));
                    output.WriteLine("SET NOCOUNT ON");
                    // UPDATE() is true for every column on an insert, and inserted is empty on a
                    // delete, so the only case skipped is an update that sets no audited column.
                    output.WriteLine("IF {0} OR NOT EXISTS (SELECT * FROM inserted)", String.Join(" OR ", audited.Select(c => "UPDATE(" + Quote(c.Name) + ")")));
                    output.WriteLine("BEGIN");
                    // On an update both inserts run, writing the old rows as D and the new rows as
                    // I.
                    output.WriteLine("    INSERT INTO {0} ([AuditAction], {1}) SELECT 'D', {1} FROM deleted", auditTable, names);
                    output.WriteLine("    INSERT INTO {0} ([AuditAction], {1}) SELECT 'I', {1} FROM inserted", auditTable, names);
                    output.WriteLine("END");
                    output.WriteLine("GO");
                }

                // The choices are stored on the columns, so they go with their table.
                foreach (ColumnInfo column in table.Value.Values)
                {
                    // Written as 1 only for columns in audited, so a timestamp column is stored as
                    // 0. StoredChoices selects update over add, because adding a property that
                    // already exists fails.
                    output.WriteLine("EXEC {0} {1}, {2}, N'SCHEMA', {3}, N'TABLE', {4}, N'COLUMN', {5}",
                        StoredChoices.Contains(column) ? "sp_updateextendedproperty" : "sp_addextendedproperty",
                        Literal(AuditedProperty), audited.Contains(column) ? 1 : 0, Literal(tableSchema), Literal(table.Key), Literal(column.Name));
                }
                output.WriteLine("GO");
            }
        }

        internal static string Quote(string name)
        {
            // Doubles any ], so the name a]b becomes [a]]b].
            return "[" + name.Replace("]", "]]") + "]";
        }

        private static string Literal(string text)
        {
            // Doubles single quotes inside the N'' literal, so O'Neil becomes N'O''Neil'.
            return "N'" + text.Replace("'", "''") + "'";
        }
    }
}
