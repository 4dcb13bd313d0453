// Stand-in for SMO's Scripter and ScriptingOptions: an object's script is MariaDB's SHOW CREATE text
// (see Server.cs).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using MySqlConnector;

namespace Microsoft.SqlServer.Management.Smo
{
    /// <summary>
    /// Scripts each Urn as MariaDB's SHOW CREATE text, picked from Kinds by the Urn's type name. An
    /// optional header line comes before it, and for a table with Options.Triggers set, each of its
    /// triggers follows in name order. Every query goes through Server, so Server must be set
    /// before Script is called.
    /// </summary>
    public class Scripter
    {
        /// <summary>
        /// For each kind of Urn, the SHOW CREATE keyword and the column that holds the text.
        /// </summary>
        static readonly Dictionary<string, (string Keyword, int Column)> Kinds = new Dictionary<string, (string, int)>
        {
            ["Table"] = ("TABLE", 1),
            ["View"] = ("VIEW", 1),
            ["StoredProcedure"] = ("PROCEDURE", 2),
            ["UserDefinedFunction"] = ("FUNCTION", 2),
            ["UserDefinedAggregate"] = ("FUNCTION", 2),
            ["Trigger"] = ("TRIGGER", 2),
            ["DatabaseDdlTrigger"] = ("TRIGGER", 2),
            ["Job"] = ("EVENT", 3),
        };

        public Server Server { get; set; }

        public ScriptingOptions Options { get; } = new ScriptingOptions();

        /// <summary>
        /// With ToFileOnly the scripts replace Options.FileName and none is returned.
        /// </summary>
        public StringCollection Script(Urn[] urns)
        {
            StringCollection scripts = new StringCollection();
            foreach (Urn urn in urns)
            {
                if (Options.IncludeHeaders)
                {
                    scripts.Add(string.Format("/****** Object:  {0} {1}.{2}    Script Date: {3} ******/", urn.Type, urn.Schema, urn.Name, DateTime.Now));
                }
                scripts.Add(ShowCreate(urn.Type, urn.Schema, urn.Name));
                if (Options.Triggers && urn.Type == "Table")
                {
                    foreach (object[] row in Server.Query("SELECT TRIGGER_NAME FROM information_schema.TRIGGERS WHERE EVENT_OBJECT_SCHEMA = @schema AND EVENT_OBJECT_TABLE = @table ORDER BY TRIGGER_NAME",
                        new MySqlParameter("@schema", urn.Schema), new MySqlParameter("@table", urn.Name)))
                    {
                        scripts.Add(ShowCreate("Trigger", urn.Schema, (string)row[0]));
                    }
                }
            }
            if (Options.ToFileOnly)
            {
                string[] lines = new string[scripts.Count];
                scripts.CopyTo(lines, 0);
                File.WriteAllLines(Options.FileName, lines);
                scripts.Clear();
            }
            return scripts;
        }

        string ShowCreate(string type, string schema, string name)
        {
            (string keyword, int column) = Kinds[type];
            return (string)Server.Query("SHOW CREATE " + keyword + " " + Quote(schema) + "." + Quote(name))[0][column];
        }

        static string Quote(string identifier)
        {
            return "`" + identifier.Replace("`", "``") + "`";
        }
    }

    /// <summary>
    /// SHOW CREATE already gives keys, indexes and constraints, so the options besides IncludeHeaders,
    /// Triggers, ToFileOnly and FileName change nothing here.
    /// </summary>
    public class ScriptingOptions
    {
        public bool IncludeHeaders { get; set; }
        public bool SchemaQualify { get; set; }
        public bool SchemaQualifyForeignKeysReferences { get; set; }
        public bool NoCollation { get; set; }
        public bool DriAllConstraints { get; set; }
        public bool DriAll { get; set; }
        public bool DriAllKeys { get; set; }
        public bool DriIndexes { get; set; }
        public bool ClusteredIndexes { get; set; }
        public bool NonClusteredIndexes { get; set; }
        public bool Triggers { get; set; }
        public bool ToFileOnly { get; set; }
        public string FileName { get; set; }
    }
}
