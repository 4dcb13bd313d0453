/*
 * Exports one database's objects through SMO, one .sql file per object, and keeps a mark between
 * runs to pick which objects to write again. The constructor connects and reads the previous mark
 * from a text file next to the executable. Each Script method builds a map from file name to
 * object, deletes .sql files in its folder that match no key, then writes each object whose
 * modification time is after the old mark or whose file is missing, raising a new mark to the
 * latest time it writes. The Script methods can be called in any order, but SaveLastUpdate must
 * come after all of them, since it stores the mark they raised.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Agent;

namespace SQLScripter
{
    /// <summary>
    /// Exports one database's objects to one .sql file per object, grouped in a folder per object
    /// kind. An object is written only if it changed after the timestamp stored by the previous
    /// run, or if its file is missing.
    /// </summary>
    class ScripterHelper
    {
        string _serverName;
        string _databaseName;
        string _path;
        /// <summary>
        /// SMO connection to the server. The Scripter of every method uses it, and ScriptJobs reads
        /// its job list directly rather than going through the database.
        /// </summary>
        Server _server;
        Database _db;
        /// <summary>
        /// Mark read from the previous run. It stays MinValue when no mark file exists, so on a
        /// first run every object's date is later and every object is written.
        /// </summary>
        DateTime _lastUpdate = DateTime.MinValue;
        string _lastUpdateFilename;
        /// <summary>
        /// Running maximum of the modification times of the objects written in this run, later
        /// stored by SaveLastUpdate. It starts from the old mark, so a run that writes nothing
        /// saves the same mark again instead of MinValue.
        /// </summary>
        DateTime _newLastUpdate = DateTime.MinValue;
        /// <summary>
        /// Server major version. Below 9 the methods take DateTime.Now as every object's
        /// modification time, and ScriptDatabaseTriggers and ScriptUserDefinedAggregates do
        /// nothing.
        /// </summary>
        int _sqlMajorVersion;

        public ScripterHelper(string serverName, string databaseName, string path)
        {
            _serverName = serverName;
            _databaseName = databaseName;
            _path = path;

            Console.WriteLine("Connecting database (Server Name = '{0}', Database Name = '{1}')...", serverName, databaseName);
            _server = new Server(serverName);
            _db = _server.Databases[databaseName];
            _sqlMajorVersion = _server.Information.Version.Major;
            Console.WriteLine("Connected database (Server Name = '{0}', Database Name = '{1}'), SQL Version = {2}",
                serverName, databaseName, _sqlMajorVersion);
            // Mark file name, one per server and database pair. For example, server "HOST\INST"
            // and database "Sales" give "HOST\INST-Sales.txt", and the two replacements below turn
            // it into "HOST_INST-Sales.txt" so the separator does not create a subfolder.
            string lastUpdateName = serverName + "-" + databaseName + ".txt";
            lastUpdateName = lastUpdateName.Replace('\\', '_');
            lastUpdateName = lastUpdateName.Replace('/', '_');
            // The mark file sits in the executable's folder, not under the scripts path. Runs
            // against the same server and database with different scripts paths therefore share
            // one mark, so the second path only gets objects newer than the first run.
            _lastUpdateFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), lastUpdateName);
            if (File.Exists(_lastUpdateFilename))
            {
                // The file holds DateTime.ToBinary written as decimal text by SaveLastUpdate,
                // which keeps the DateTimeKind through the round trip. If the text is not a
                // number, Convert.ToInt64 throws and the constructor fails before any scripting.
                _lastUpdate = DateTime.FromBinary(Convert.ToInt64(File.ReadAllText(_lastUpdateFilename)));
                _newLastUpdate = _lastUpdate;
            }
        }

        public void ScriptTables()
        {
            Console.Write("Scripting Tables...");
            // A new Scripter per method, so options set here apply to tables only. Triggers is set
            // only for tables, which puts each table's triggers in that table's own file.
            Scripter scripter = new Scripter();
            scripter.Server = _server;
            scripter.Options.IncludeHeaders = true;
            scripter.Options.SchemaQualify = true;
            scripter.Options.SchemaQualifyForeignKeysReferences = true;
            scripter.Options.NoCollation = true;
            scripter.Options.DriAllConstraints = true;
            scripter.Options.DriAll = true;
            scripter.Options.DriAllKeys = true;
            scripter.Options.DriIndexes = true;
            scripter.Options.ClusteredIndexes = true;
            scripter.Options.NonClusteredIndexes = true;
            scripter.Options.Triggers = true;
            // With ToFileOnly the script goes only to Options.FileName, which the loop below sets
            // before each object, so every Script call produces its own file.
            scripter.Options.ToFileOnly = true;

            string path = Path.Combine(_path, "Tables");

            // Dictionary.Add throws ArgumentException if two objects map to the same key. For
            // example, a default-schema table named "a.b" collides with table "b" in schema "a".
            Dictionary<string, Table> dic = new Dictionary<string, Table>();
            foreach (Table item in _db.Tables)
            {
                if (!item.IsSystemObject)
                {
                    // Objects are keyed, and their files named, by Name in the default schema and
                    // by Schema.Name in any other, so same-named objects get files of their own.
                    dic.Add(item.Schema == _db.DefaultSchema ? item.Name : item.Schema + "." + item.Name, item);
                }
            }

            // A folder that has just been created holds no files, so the stale-file scan is needed
            // only when the folder already exists.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                // Only *.sql files are checked, so other files in the folder are left alone.
                // Deleting happens before any writing, so a failure later in this method still
                // leaves the stale files removed.
                string[] files = Directory.GetFiles(path, "*.sql");
                foreach (string item in files)
                {
                    // The match is case-sensitive. A file whose name differs from the object only
                    // in case is deleted and then written again as a missing file.
                    if (!dic.ContainsKey(Path.GetFileNameWithoutExtension(item)))
                    {
                        File.Delete(item);
                    }
                }
            }
            // Number of files written by this call, printed after the label that was written
            // without a newline.
            int count = 0;
            foreach (KeyValuePair<string, Table> pair in dic)
            {
                Table item = pair.Value;
                DateTime lastUpdate;
                if (_sqlMajorVersion < 9)
                {
                    // Below version 9 no modification date is read, and Now is always later than
                    // the stored mark. Every table is written on each run, and the new mark
                    // becomes about the time of the run.
                    lastUpdate = DateTime.Now;
                }
                else
                {
                    lastUpdate = item.DateLastModified;
                }

                // Strictly later than the old mark, or file absent. Example with a mark of 10:00:
                // a table changed at 09:00 whose file exists is skipped; one changed at 11:00 is
                // written; one changed at 09:00 whose file was deleted by hand is written again;
                // one changed at exactly 10:00 is skipped.
                if (lastUpdate > _lastUpdate || !File.Exists(Path.Combine(path, pair.Key + ".sql")))
                {
                    // The new mark only moves forward. With an old mark of 10:00 and written
                    // tables changed at 11:00, 10:30 and (file missing) 09:00, it ends at 11:00,
                    // and the 09:00 table does not pull it back.
                    if (lastUpdate > _newLastUpdate)
                    {
                        _newLastUpdate = lastUpdate;
                    }

                    scripter.Options.FileName = Path.Combine(path, pair.Key + ".sql");
                    // One URN per call, so each object's script lands in the file named just
                    // before it.
                    scripter.Script(new Urn[] { item.Urn });
                    count++;
                }
            }
            Console.WriteLine(count);
        }

        public void ScriptViews()
        {
            Console.Write("Scripting Views...");
            Scripter scripter = new Scripter();
            scripter.Server = _server;
            // Views leave out headers, like every kind but tables and database triggers. The
            // views folder uses the same delete and rewrite rules as tables.
            scripter.Options.IncludeHeaders = false;
            scripter.Options.SchemaQualify = true;
            scripter.Options.SchemaQualifyForeignKeysReferences = true;
            scripter.Options.NoCollation = true;
            scripter.Options.DriAllConstraints = true;
            scripter.Options.DriAll = true;
            scripter.Options.DriAllKeys = true;
            scripter.Options.DriIndexes = true;
            scripter.Options.ClusteredIndexes = true;
            scripter.Options.NonClusteredIndexes = true;
            // Unlike tables, views do not set the Triggers option.
            scripter.Options.ToFileOnly = true;

            string path = Path.Combine(_path, "Views");

            // The keys are also the file names. The scan below deletes any .sql file whose name is
            // not a current key, so a renamed view leaves no file under its old name.
            Dictionary<string, View> dic = new Dictionary<string, View>();
            foreach (View item in _db.Views)
            {
                if (!item.IsSystemObject)
                {
                    dic.Add(item.Schema == _db.DefaultSchema ? item.Name : item.Schema + "." + item.Name, item);
                }
            }

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                string[] files = Directory.GetFiles(path, "*.sql");
                foreach (string item in files)
                {
                    if (!dic.ContainsKey(Path.GetFileNameWithoutExtension(item)))
                    {
                        File.Delete(item);
                    }
                }
            }
            int count = 0;
            foreach (KeyValuePair<string, View> pair in dic)
            {
                View item = pair.Value;
                DateTime lastUpdate;
                if (_sqlMajorVersion < 9)
                {
                    // As for tables, servers below version 9 give no date here, so every view is
                    // written on each run.
                    lastUpdate = DateTime.Now;
                }
                else
                {
                    lastUpdate = item.DateLastModified;
                }

                if (lastUpdate > _lastUpdate || !File.Exists(Path.Combine(path, pair.Key + ".sql")))
                {
                    if (lastUpdate > _newLastUpdate)
                    {
                        _newLastUpdate = lastUpdate;
                    }

                    scripter.Options.FileName = Path.Combine(path, pair.Key + ".sql");
                    scripter.Script(new Urn[] { item.Urn });
                    count++;
                }
            }
            Console.WriteLine(count);
        }

        /// <summary>
        /// Same flow as ScriptTables and ScriptViews, with the StoredProcedures folder, no headers,
        /// and the IsSystemObject filter.
        /// </summary>
        public void ScriptStoredProcedures()
        {
            Console.Write("Scripting Stored Procedures...");
            Scripter scripter = new Scripter();
            scripter.Server = _server;
            scripter.Options.IncludeHeaders = false;
            scripter.Options.SchemaQualify = true;
            scripter.Options.SchemaQualifyForeignKeysReferences = true;
            scripter.Options.NoCollation = true;
            scripter.Options.DriAllConstraints = true;
            scripter.Options.DriAll = true;
            scripter.Options.DriAllKeys = true;
            scripter.Options.DriIndexes = true;
            scripter.Options.ClusteredIndexes = true;
            scripter.Options.NonClusteredIndexes = true;
            scripter.Options.ToFileOnly = true;

            string path = Path.Combine(_path, "StoredProcedures");

            Dictionary<string, StoredProcedure> dic = new Dictionary<string, StoredProcedure>();
            foreach (StoredProcedure item in _db.StoredProcedures)
            {
                if (!item.IsSystemObject)
                {
                    dic.Add(item.Schema == _db.DefaultSchema ? item.Name : item.Schema + "." + item.Name, item);
                }
            }

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                string[] files = Directory.GetFiles(path, "*.sql");
                foreach (string item in files)
                {
                    if (!dic.ContainsKey(Path.GetFileNameWithoutExtension(item)))
                    {
                        File.Delete(item);
                    }
                }
            }
            int count = 0;
            foreach (KeyValuePair<string, StoredProcedure> pair in dic)
            {
                StoredProcedure item = pair.Value;
                DateTime lastUpdate;
                if (_sqlMajorVersion < 9)
                {
                    lastUpdate = DateTime.Now;
                }
                else
                {
                    lastUpdate = item.DateLastModified;
                }

                if (lastUpdate > _lastUpdate || !File.Exists(Path.Combine(path, pair.Key + ".sql")))
                {
                    if (lastUpdate > _newLastUpdate)
                    {
                        _newLastUpdate = lastUpdate;
                    }

                    scripter.Options.FileName = Path.Combine(path, pair.Key + ".sql");
                    scripter.Script(new Urn[] { item.Urn });
                    count++;
                }
            }
            Console.WriteLine(count);
        }

        public void ScriptDatabaseTriggers()
        {
            // Returns before printing its label, so servers below version 9 show no trigger line
            // at all. The date branch inside the loop below is then only reached on version 9 or
            // later.
            if (_sqlMajorVersion < 9)
            {
                return;
            }

            Console.Write("Scripting Database Triggers...");
            Scripter scripter = new Scripter();
            scripter.Server = _server;
            // Database triggers keep headers, like tables.
            scripter.Options.IncludeHeaders = true;
            scripter.Options.SchemaQualify = true;
            scripter.Options.SchemaQualifyForeignKeysReferences = true;
            scripter.Options.NoCollation = true;
            scripter.Options.DriAllConstraints = true;
            scripter.Options.DriAll = true;
            scripter.Options.DriAllKeys = true;
            scripter.Options.DriIndexes = true;
            scripter.Options.ClusteredIndexes = true;
            scripter.Options.NonClusteredIndexes = true;
            scripter.Options.ToFileOnly = true;

            string path = Path.Combine(_path, "DatabaseTriggers");

            // Keyed by bare name with no schema part. The file name below is built from item.Name,
            // which is the same text as the key.
            Dictionary<string, DatabaseDdlTrigger> dic = new Dictionary<string, DatabaseDdlTrigger>();
            foreach (DatabaseDdlTrigger item in _db.Triggers)
            {
                if (!item.IsSystemObject)
                {
                    dic.Add(item.Name, item);
                }
            }

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                string[] files = Directory.GetFiles(path, "*.sql");
                foreach (string item in files)
                {
                    if (!dic.ContainsKey(Path.GetFileNameWithoutExtension(item)))
                    {
                        File.Delete(item);
                    }
                }
            }
            int count = 0;
            foreach (KeyValuePair<string, DatabaseDdlTrigger> pair in dic)
            {
                DatabaseDdlTrigger item = pair.Value;
                DateTime lastUpdate;
                if (_sqlMajorVersion < 9)
                {
                    lastUpdate = DateTime.Now;
                }
                else
                {
                    lastUpdate = item.DateLastModified;
                }

                // Uses item.Name directly, so the written file name always matches the key that
                // the stale-file scan checks against.
                if (lastUpdate > _lastUpdate || !File.Exists(Path.Combine(path, item.Name + ".sql")))
                {
                    if (lastUpdate > _newLastUpdate)
                    {
                        _newLastUpdate = lastUpdate;
                    }

                    scripter.Options.FileName = Path.Combine(path, item.Name + ".sql");
                    scripter.Script(new Urn[] { item.Urn });
                    count++;
                }
            }
            Console.WriteLine(count);
        }

        public void ScriptUserDefinedAggregates()
        {
            // Same early exit as for database triggers: below version 9 nothing is scripted and
            // nothing is printed.
            if (_sqlMajorVersion < 9)
            {
                return;
            }

            Console.Write("Scripting User Defined Aggregates...");
            Scripter scripter = new Scripter();
            scripter.Server = _server;
            scripter.Options.IncludeHeaders = false;
            scripter.Options.SchemaQualify = true;
            scripter.Options.SchemaQualifyForeignKeysReferences = true;
            scripter.Options.NoCollation = true;
            scripter.Options.DriAllConstraints = true;
            scripter.Options.DriAll = true;
            scripter.Options.DriAllKeys = true;
            scripter.Options.DriIndexes = true;
            scripter.Options.ClusteredIndexes = true;
            scripter.Options.NonClusteredIndexes = true;
            scripter.Options.ToFileOnly = true;

            string path = Path.Combine(_path, "UserDefinedAggregates");

            Dictionary<string, UserDefinedAggregate> dic = new Dictionary<string, UserDefinedAggregate>();
            // No IsSystemObject filter here, so every aggregate in the collection is keyed and
            // written.
            foreach (UserDefinedAggregate item in _db.UserDefinedAggregates)
            {
                // Same naming rule as tables: bare name in the default schema, Schema.Name in any
                // other.
                dic.Add(item.Schema == _db.DefaultSchema ? item.Name : item.Schema + "." + item.Name, item);
            }

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                string[] files = Directory.GetFiles(path, "*.sql");
                foreach (string item in files)
                {
                    if (!dic.ContainsKey(Path.GetFileNameWithoutExtension(item)))
                    {
                        File.Delete(item);
                    }
                }
            }
            int count = 0;
            foreach (KeyValuePair<string, UserDefinedAggregate> pair in dic)
            {
                UserDefinedAggregate item = pair.Value;
                DateTime lastUpdate;
                if (_sqlMajorVersion < 9)
                {
                    lastUpdate = DateTime.Now;
                }
                else
                {
                    lastUpdate = item.DateLastModified;
                }

                if (lastUpdate > _lastUpdate || !File.Exists(Path.Combine(path, pair.Key + ".sql")))
                {
                    if (lastUpdate > _newLastUpdate)
                    {
                        _newLastUpdate = lastUpdate;
                    }

                    scripter.Options.FileName = Path.Combine(path, pair.Key + ".sql");
                    scripter.Script(new Urn[] { item.Urn });
                    count++;
                }
            }
            Console.WriteLine(count);
        }

        public void ScriptUserDefinedFunctions()
        {
            // Unlike triggers and aggregates, functions run on every server version. Below 9 they
            // fall into the DateTime.Now branch and are all written on each run.
            Console.Write("Scripting User Defined Functions...");
            Scripter scripter = new Scripter();
            scripter.Server = _server;
            scripter.Options.IncludeHeaders = false;
            scripter.Options.SchemaQualify = true;
            scripter.Options.SchemaQualifyForeignKeysReferences = true;
            scripter.Options.NoCollation = true;
            scripter.Options.DriAllConstraints = true;
            scripter.Options.DriAll = true;
            scripter.Options.DriAllKeys = true;
            scripter.Options.DriIndexes = true;
            scripter.Options.ClusteredIndexes = true;
            scripter.Options.NonClusteredIndexes = true;
            scripter.Options.ToFileOnly = true;

            string path = Path.Combine(_path, "UserDefinedFunctions");

            Dictionary<string, UserDefinedFunction> dic = new Dictionary<string, UserDefinedFunction>();
            // Only non-system functions are kept, as for tables, views and procedures.
            foreach (UserDefinedFunction item in _db.UserDefinedFunctions)
            {
                if (!item.IsSystemObject)
                {
                    dic.Add(item.Schema == _db.DefaultSchema ? item.Name : item.Schema + "." + item.Name, item);
                }
            }

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                string[] files = Directory.GetFiles(path, "*.sql");
                foreach (string item in files)
                {
                    if (!dic.ContainsKey(Path.GetFileNameWithoutExtension(item)))
                    {
                        File.Delete(item);
                    }
                }
            }
            int count = 0;
            foreach (KeyValuePair<string, UserDefinedFunction> pair in dic)
            {
                UserDefinedFunction item = pair.Value;
                DateTime lastUpdate;
                if (_sqlMajorVersion < 9)
                {
                    lastUpdate = DateTime.Now;
                }
                else
                {
                    lastUpdate = item.DateLastModified;
                }

                if (lastUpdate > _lastUpdate || !File.Exists(Path.Combine(path, pair.Key + ".sql")))
                {
                    if (lastUpdate > _newLastUpdate)
                    {
                        _newLastUpdate = lastUpdate;
                    }

                    scripter.Options.FileName = Path.Combine(path, pair.Key + ".sql");
                    scripter.Script(new Urn[] { item.Urn });
                    count++;
                }
            }
            Console.WriteLine(count);
        }

        public void ScriptJobs()
        {
            Console.Write("Scripting Jobs...");
            Scripter scripter = new Scripter();
            scripter.Server = _server;
            scripter.Options.IncludeHeaders = false;
            scripter.Options.SchemaQualify = true;
            scripter.Options.SchemaQualifyForeignKeysReferences = true;
            scripter.Options.NoCollation = true;
            scripter.Options.DriAllConstraints = true;
            scripter.Options.DriAll = true;
            scripter.Options.DriAllKeys = true;
            scripter.Options.DriIndexes = true;
            scripter.Options.ClusteredIndexes = true;
            scripter.Options.NonClusteredIndexes = true;
            scripter.Options.ToFileOnly = true;

            string path = Path.Combine(_path, "Jobs");

            Dictionary<string, Job> dic = new Dictionary<string, Job>();
            // Jobs come from the server's JobServer, not from the database. Every job on the
            // server is written into this database's Jobs folder, whichever database was named.
            foreach (Job item in _server.JobServer.Jobs)
            {
                // Keyed by job name alone. Dictionary.Add throws if two jobs share a name.
                dic.Add(item.Name, item);
            }

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                string[] files = Directory.GetFiles(path, "*.sql");
                foreach (string item in files)
                {
                    if (!dic.ContainsKey(Path.GetFileNameWithoutExtension(item)))
                    {
                        File.Delete(item);
                    }
                }
            }
            int count = 0;
            foreach (KeyValuePair<string, Job> pair in dic)
            {
                Job item = pair.Value;
                DateTime lastUpdate;
                if (_sqlMajorVersion < 9)
                {
                    lastUpdate = DateTime.Now;
                }
                else
                {
                    // Jobs raise the same shared _newLastUpdate as database objects, so one mark
                    // covers every kind.
                    lastUpdate = item.DateLastModified;
                }

                // The file name comes from item.Name, which is the key, so the existence test and
                // the stale-file scan agree.
                if (lastUpdate > _lastUpdate || !File.Exists(Path.Combine(path, item.Name + ".sql")))
                {
                    if (lastUpdate > _newLastUpdate)
                    {
                        _newLastUpdate = lastUpdate;
                    }

                    scripter.Options.FileName = Path.Combine(path, item.Name + ".sql");
                    scripter.Script(new Urn[] { item.Urn });
                    count++;
                }
            }
            Console.WriteLine(count);
        }

        /// <summary>
        /// Stores the mark raised by the Script methods called before it. Calling it first would
        /// store the old mark, or MinValue on a first run.
        /// </summary>
        public void SaveLastUpdate()
        {
            // Replaces the whole file with ToBinary as decimal text, the form the constructor
            // parses with Convert.ToInt64 and DateTime.FromBinary.
            File.WriteAllText(_lastUpdateFilename, _newLastUpdate.ToBinary().ToString());
        }
    }
}
