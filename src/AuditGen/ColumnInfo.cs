using System;

namespace AuditGen
{
    /// <summary>
    /// A column of a table: its name, its type and whether it is audited.
    /// </summary>
    public class ColumnInfo
    {
        public string Name;
        public string Type;
        public int? Length;
        public bool Audited = true;

        public ColumnInfo(string name, string type)
        {
            Name = name;
            Type = type;
        }

        public ColumnInfo(string name, string type, int length) : this(name, type)
        {
            Length = length;
        }

        /// <summary>
        /// The column as it stands in a CREATE TABLE, such as "[vc] varchar(50)".
        /// </summary>
        public string GetDefinition()
        {
            // A length of -1 is how the server reports (max).
            string length = Length.HasValue ? "(" + (Length == -1 ? "max" : Length.ToString()) + ")" : "";
            return DBHelper.Quote(Name) + " " + Type + length;
        }
    }
}
