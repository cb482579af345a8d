using System;

namespace AuditGen
{
    public static class Program
    {
        /// <summary>
        /// AuditGen &lt;connection string&gt; &lt;database&gt; &lt;schema&gt;: loads the tables and writes
        /// the audit script to standard output.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: AuditGen <connection string> <database> <schema>");
                return 1;
            }
            DBHelper.LoadCollections(args[0]);
            DBHelper.GenerateOutput(Console.Out, args[1], args[2]);
            return 0;
        }
    }
}
