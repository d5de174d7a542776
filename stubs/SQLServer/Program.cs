// Stand-in for SQL Server: the console start of TdsServer. With --seed, the scripts in seed/
// first make the sample databases, one SQLite file a script, in the data folder.
using System;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SQLServerStandIn {

    public class Program {
        /// <summary>
        /// SQLServer [--seed] DATAFOLDER [PORT [USER [PASSWORD]]]
        /// </summary>
        public static int Main(string[] inArgs) {
            bool tempSeed = inArgs.Length > 0 && inArgs[0] == "--seed";
            string[] tempArgs = tempSeed ? inArgs[1..] : inArgs;
            if (tempArgs.Length == 0) {
                Console.Error.WriteLine("usage: SQLServer [--seed] DATAFOLDER [PORT [USER [PASSWORD]]]");
                return 2;
            }
            string tempDataFolder = tempArgs[0];
            int tempPort = tempArgs.Length > 1 ? int.Parse(tempArgs[1]) : 1433;
            string tempUserCD = tempArgs.Length > 2 ? tempArgs[2] : "sa";
            string tempPassword = tempArgs.Length > 3 ? tempArgs[3] : string.Empty;

            if (tempSeed) {
                Directory.CreateDirectory(tempDataFolder);
                foreach (string tempScript in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "seed"), "*.sql")) {
                    string tempPath = Path.Combine(tempDataFolder, Path.GetFileNameWithoutExtension(tempScript) + ".db");
                    File.Delete(tempPath);
                    using (SqliteConnection tempConnection = new SqliteConnection("Data Source=" + tempPath + ";Pooling=False")) {
                        tempConnection.Open();
                        using (SqliteCommand tempCommand = tempConnection.CreateCommand()) {
                            // The whole script runs as one SQLite command, so seed scripts are
                            // written in SQLite's dialect, not in the T-SQL that SQL Server would
                            // run.
                            tempCommand.CommandText = File.ReadAllText(tempScript);
                            tempCommand.ExecuteNonQuery();
                        }
                    }
                    Console.WriteLine("seeded " + tempPath);
                }
            }

            using (TdsServer tempServer = new TdsServer(tempDataFolder, tempPort, tempUserCD, tempPassword)) {
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + tempServer.Port + " for " + Path.GetFullPath(tempDataFolder) + "; Ctrl+C stops it");
                ManualResetEventSlim tempStop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; tempStop.Set(); };
                tempStop.Wait();
            }
            return 0;
        }
    }
}
