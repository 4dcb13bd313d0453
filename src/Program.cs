using System;

namespace SQLScripter
{
    /// <summary>
    /// Entry point of the exporter. Arguments are positional: server, database, output folder, then
    /// an optional string of target letters.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Only a missing argument list prints the usage text. One or two arguments get past
            // this check, and the resulting IndexOutOfRangeException is reported by the catch
            // below.
            if (args.Length == 0)
            {
                Console.WriteLine("Syntax : SQLScripter.exe <Server> <Database Name> <Scripts Path> [t=Tables,v=Views, s=Stored Procedures, a=User Defined Aggregates, f=User Defined Functions, d=Database Triggers, j=Jobs Empty=All]");
                return;
            }
            try
            {
                string serverName = args[0];
                string databaseName = args[1];
                string path = args[2];
                // With no fourth argument every target is scripted. Letters outside this set are
                // ignored, and their order does not matter.
                string targets = "tvsafdj";
                if (args.Length == 4)
                {
                    targets = args[3];
                }

                ScripterHelper sh = new ScripterHelper(serverName, databaseName, path);
                if (targets.IndexOf('t') != -1)
                {
                    sh.ScriptTables();
                }
                if (targets.IndexOf('v') != -1)
                {
                    sh.ScriptViews();
                }
                if (targets.IndexOf('s') != -1)
                {
                    sh.ScriptStoredProcedures();
                }
                if (targets.IndexOf('d') != -1)
                {
                    sh.ScriptDatabaseTriggers();
                }
                if (targets.IndexOf('a') != -1)
                {
                    sh.ScriptUserDefinedAggregates();
                }
                if (targets.IndexOf('f') != -1)
                {
                    sh.ScriptUserDefinedFunctions();
                }
                if (targets.IndexOf('j') != -1)
                {
                    sh.ScriptJobs();
                }
                // The timestamp is saved only after every chosen target has finished. If any
                // target throws, control skips here, so the next run rescans from the previous
                // mark. The targets share one mark, so a run that leaves out a target saves none:
                // it would hide that target's changes from later runs.
                if (Array.TrueForAll("tvsafdj".ToCharArray(), target => targets.IndexOf(target) != -1))
                {
                    sh.SaveLastUpdate();
                }
                Console.WriteLine("Scripting Completed!");
            }
            catch (Exception exp)
            {
                // Errors are printed rather than rethrown, and the process ends with exit code 1.
                Environment.ExitCode = 1;
                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine("Error :");
                Console.WriteLine(exp.ToString());
            }
        }
    }
}
