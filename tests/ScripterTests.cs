/*
 * Runs the built SQLScripter as its own dotnet process and checks its console output, its exit
 * code and the .sql files it writes, one folder per kind of object. Most tests seed a fresh
 * database through CreateDatabase, call Run, and read the results back through Files and Script.
 * Dispose then drops the database and deletes the output and the mark file. Several tests run the
 * program twice to see what a second run rewrites.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MySqlConnector;
using Xunit;

namespace SQLScripter.Tests
{
    /// <summary>
    /// Runs the built SQLScripter against the MariaDB server named by SQLSCRIPTER_SERVER (the socket
    /// that stubs/mariadb.sh prints), each test on a database of its own. The tests share one class,
    /// so they run one at a time: the jobs are the events of the whole server.
    /// </summary>
    public class ScripterTests : IDisposable
    {
        static readonly string Server = Environment.GetEnvironmentVariable("SQLSCRIPTER_SERVER");
        static readonly string NL = Environment.NewLine;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own database and output
        /// folder, named from 12 hex digits of a new GUID.
        /// </summary>
        readonly string _database = "scripter_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        readonly string _output = Path.Combine(Path.GetTempPath(), "scripter-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// This is where the tests expect SQLScripter's mark for this server and database, beside
        /// the test assembly. Slashes become underscores because the server may be a socket path:
        /// /tmp/m.sock with scripter_ab gives _tmp_m.sock-scripter_ab.txt.
        /// </summary>
        string MarkFile
        {
            get { return Path.Combine(AppContext.BaseDirectory, (Server + "-" + _database + ".txt").Replace('/', '_')); }
        }

        /// <summary>
        /// Runs the statements in order on one connection, so a USE carries over to the statements
        /// after it. Returns the first column of every row they give, as strings; a statement
        /// without a result set adds nothing.
        /// </summary>
        List<string> Execute(params string[] statements)
        {
            using MySqlConnection connection = new MySqlConnection(new MySqlConnectionStringBuilder { Server = Server, UserID = Environment.UserName }.ConnectionString);
            connection.Open();
            List<string> firstColumn = new List<string>();
            foreach (string sql in statements)
            {
                using MySqlDataReader reader = new MySqlCommand(sql, connection).ExecuteReader();
                while (reader.Read())
                {
                    firstColumn.Add(reader.GetString(0));
                }
            }
            return firstColumn;
        }

        /// <summary>
        /// The USE makes the unqualified names below land in the new database. Only t1 gets a
        /// trigger, so t2's script can be checked to have none.
        /// </summary>
        void CreateDatabase()
        {
            Execute("CREATE DATABASE " + _database, "USE " + _database,
                "CREATE TABLE t1 (id INT PRIMARY KEY, n INT)",
                "CREATE TABLE t2 (id INT PRIMARY KEY)",
                "CREATE TRIGGER trg1 BEFORE INSERT ON t1 FOR EACH ROW SET NEW.n = 1",
                "CREATE VIEW v1 AS SELECT id FROM t1",
                "CREATE PROCEDURE p1() SELECT 1",
                "CREATE FUNCTION f1(x INT) RETURNS INT RETURN x + 1",
                "CREATE AGGREGATE FUNCTION agg1(x INT) RETURNS INT BEGIN DECLARE s INT DEFAULT 0; "
                    + "DECLARE CONTINUE HANDLER FOR NOT FOUND RETURN s; LOOP FETCH GROUP NEXT ROW; SET s = s + x; END LOOP; END",
                "CREATE EVENT e1 ON SCHEDULE EVERY 1 DAY DO DELETE FROM t2");
        }

        /// <summary>
        /// Starts SQLScripter.dll from the test's output folder. ArgumentList passes each argument
        /// as is, even a path with spaces.
        /// </summary>
        static (string Output, int ExitCode) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SQLScripter.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(start);
            // Standard output is read to the end before waiting, so a child that fills the pipe is
            // not left blocked; standard error is not captured.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (output, process.ExitCode);
        }

        string[] Files(string folder)
        {
            // The ordinal sort gives a fixed order to compare with expected names; a missing
            // folder throws DirectoryNotFoundException.
            return Directory.GetFiles(Path.Combine(_output, folder), "*.sql").Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }

        string Script(string folder, string name)
        {
            return File.ReadAllText(Path.Combine(_output, folder, name + ".sql"));
        }

        public void Dispose()
        {
            // Runs after each test. IF EXISTS and the Exists check let it clean up after tests
            // that never created the database or the folder.
            Execute("DROP DATABASE IF EXISTS " + _database);
            File.Delete(MarkFile);
            if (Directory.Exists(_output))
            {
                Directory.Delete(_output, true);
            }
        }

        [Fact]
        public void NoArgumentsPrintTheUsage()
        {
            (string output, int exitCode) = Run();

            // Even with no arguments, the exit code is 0.
            Assert.StartsWith("Syntax : SQLScripter.exe <Server> <Database Name> <Scripts Path> [t=Tables,v=Views,", output);
            Assert.Equal(0, exitCode);
        }

        /// <summary>
        /// Each row gives the letter, the name in the progress line, the folder, the text each
        /// script must hold just before the object's name, and the expected objects separated by
        /// spaces.
        /// </summary>
        [Theory]
        [InlineData("t", "Tables", "Tables", "CREATE TABLE `", "t1 t2")]
        [InlineData("v", "Views", "Views", "VIEW `", "v1")]
        [InlineData("s", "Stored Procedures", "StoredProcedures", "PROCEDURE `", "p1")]
        [InlineData("d", "Database Triggers", "DatabaseTriggers", "TRIGGER ", "trg1")]
        [InlineData("a", "User Defined Aggregates", "UserDefinedAggregates", "AGGREGATE FUNCTION `", "agg1")]
        [InlineData("f", "User Defined Functions", "UserDefinedFunctions", " FUNCTION `", "f1")]
        public void ALetterScriptsEachObjectOfItsKindAlone(string letter, string kind, string folder, string create, string names)
        {
            CreateDatabase();

            (string output, _) = Run(Server, _database, _output, letter);

            Assert.Equal(new[] { folder }, Directory.GetDirectories(_output).Select(Path.GetFileName));
            Assert.Equal(names.Split(' ').Select(name => name + ".sql"), Files(folder));
            // The newline after the count keeps, say, "Scripting Tables...2" from matching a count
            // of 20.
            Assert.Contains("Scripting " + kind + "..." + names.Split(' ').Length + NL, output);
            foreach (string name in names.Split(' '))
            {
                // A view's text names its schema too.
                Assert.Contains(create + name, Script(folder, name).Replace("`" + _database + "`.`", "`"));
            }
        }

        [Fact]
        public void ATableScriptBeginsWithTheHeaderAndHoldsItsTriggers()
        {
            CreateDatabase();

            Run(Server, _database, _output, "t");

            string script = Script("Tables", "t1");
            // The header line comes ahead of the table's own SHOW CREATE text.
            Assert.StartsWith("/****** Object:  Table " + _database + ".t1    Script Date: ", script);
            Assert.Contains("CREATE TABLE `t1`", script);
            Assert.Contains("TRIGGER trg1 BEFORE INSERT ON t1", script);
            Assert.DoesNotContain("TRIGGER", Script("Tables", "t2"));
        }

        [Fact]
        public void JobsAreTheEventsOfTheWholeServer()
        {
            CreateDatabase();

            (string output, _) = Run(Server, _database, _output, "j");

            // The list comes from the whole server, so events of other databases must be in the
            // Jobs folder too.
            List<string> events = Execute("SELECT CONCAT(EVENT_NAME, '.sql') FROM information_schema.EVENTS");
            Assert.Contains("e1.sql", events);
            Assert.Equal(events.OrderBy(name => name, StringComparer.Ordinal), Files("Jobs"));
            Assert.Contains("Scripting Jobs..." + events.Count + NL, output);
            Assert.Contains("EVENT `e1` ON SCHEDULE EVERY 1 DAY", Script("Jobs", "e1"));
        }

        [Fact]
        public void NoFourthArgumentScriptsAllSevenKinds()
        {
            CreateDatabase();

            (string output, _) = Run(Server, _database, _output);

            Assert.EndsWith("Scripting Completed!" + NL, output);
            foreach (string folder in new[] { "Tables", "Views", "StoredProcedures", "DatabaseTriggers", "UserDefinedAggregates", "UserDefinedFunctions", "Jobs" })
            {
                Assert.NotEmpty(Files(folder));
            }
        }

        [Fact]
        public void ASecondRunRewritesOnlyWhatChangedAfterTheSavedMarkOrIsMissing()
        {
            CreateDatabase();
            Assert.Contains("Scripting Tables...2" + NL, Run(Server, _database, _output).Output);
            Assert.True(File.Exists(MarkFile));
            DateTime unchanged = File.GetLastWriteTimeUtc(Path.Combine(_output, "Tables", "t1.sql"));
            // MariaDB keeps modification times to the second, and the code compares them strictly.
            Thread.Sleep(1100);
            // ALTER TABLE renews t2's CREATE_TIME, which the stub reads as its modification time.
            Execute("ALTER TABLE " + _database + ".t2 ADD COLUMN added INT");

            (string output, _) = Run(Server, _database, _output);

            // Only t2 is newer than the mark, and t1's unchanged write time shows its file was
            // left alone.
            Assert.Contains("Scripting Tables...1" + NL, output);
            Assert.Contains("`added` int", Script("Tables", "t2"));
            Assert.Equal(unchanged, File.GetLastWriteTimeUtc(Path.Combine(_output, "Tables", "t1.sql")));

            // Scripts deleted since: each is written again, changed or not.
            Directory.Delete(Path.Combine(_output, "Tables"), true);
            Assert.Contains("Scripting Tables...2" + NL, Run(Server, _database, _output).Output);
            Assert.Equal(new[] { "t1.sql", "t2.sql" }, Files("Tables"));
        }

        [Fact]
        public void ARunThatLeavesOutAKindSavesNoMarkToHideItsChanges()
        {
            CreateDatabase();
            Run(Server, _database, _output);
            Thread.Sleep(1100);
            // Both changes come after the full run's mark. If the tables-only run below saved a
            // mark, p1's change would predate it and the "s" run would skip p1.
            Execute("ALTER PROCEDURE " + _database + ".p1 COMMENT 'changed'", "ALTER TABLE " + _database + ".t2 ADD COLUMN added INT");
            Run(Server, _database, _output, "t");

            (string output, _) = Run(Server, _database, _output, "s");

            Assert.Contains("Scripting Stored Procedures...1" + NL, output);
            Assert.Contains("COMMENT 'changed'", Script("StoredProcedures", "p1"));
        }

        [Fact]
        public void TheFileOfAnObjectThatIsGoneIsDeletedOnTheNextRun()
        {
            CreateDatabase();
            Run(Server, _database, _output);
            Execute("DROP TABLE " + _database + ".t2");

            (string output, _) = Run(Server, _database, _output);

            // t1 is unchanged and t2 is gone, so nothing is written, yet t2.sql is removed.
            Assert.Contains("Scripting Tables...0" + NL, output);
            Assert.Equal(new[] { "t1.sql" }, Files("Tables"));
        }

        [Fact]
        public void AMistakePrintsTheErrorExitsOneAndSavesNoMark()
        {
            (string output, int exitCode) = Run(Server, _database);
            // Two arguments are too few: the exception's name follows "Error :" and the exit code
            // is 1.
            Assert.Contains("Error :" + NL + "System.IndexOutOfRangeException", output);
            Assert.Equal(1, exitCode);

            // The database does not exist.
            (output, exitCode) = Run(Server, _database, _output);
            // The stub's DatabaseCollection gives null for a schema that does not exist, and using
            // it throws; the failed run must leave no mark.
            Assert.Contains("Error :" + NL + "System.NullReferenceException", output);
            Assert.Equal(1, exitCode);
            Assert.False(File.Exists(MarkFile));
        }
    }
}
