/*
 * Gives each watch test a fresh settings folder, its own SQLite database files served over TDS by
 * a TdsServer, and helpers that build connection settings, run one watch pass and read back what
 * it wrote. A test usually calls StartServer, fills databases with MakeDB or Exec, and passes
 * connections from NewConnection to RunPass. RunPass saves them through SaveConnections and drives
 * the task built by NewTask; the test then inspects Records and LogLines. The watch settings live
 * in static members shared by all tests, so parallel runs are turned off and every constructor
 * resets the folders and reloads the settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Common;
using lorrevia.com.UCS.Watch;
using Microsoft.Data.Sqlite;
using SQLServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace lorrevia.com.UCS.Watch.Tests {

    /// <summary>
    /// One monitor file, as the watch pass wrote it.
    /// </summary>
    public class MonitorRecord {
        public string Kind { get; set; }
        public string WatcherType { get; set; }
        public string NodeID { get; set; }
        public string DBName { get; set; }
        public long MaximumBytes { get; set; }
        public long AllocatedBytes { get; set; }
        public long UsedBytes { get; set; }
        public string QueryCD { get; set; }
        public int RecordCount { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Every test starts with empty settings, monitor and log folders; INISQLServerWatch reads
    /// its file once per process, so the settings folder is set once, before its first use.
    /// </summary>
    public abstract class WatchTestBase : IDisposable {
        protected const string c_UserCD = "watcher";
        /// <summary>
        /// Holds a semicolon, so the connection string in NewConnection wraps it in double quotes
        /// to keep it one value.
        /// </summary>
        protected const string c_Password = "pass;word";
        /// <summary>
        /// One folder per test process, made unique by a fresh GUID; the settings file and the
        /// Monitor and Log folders all sit in it.
        /// </summary>
        protected static readonly string s_Folder = Path.Combine(Path.GetTempPath(), "wtcsqlserver-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly string m_DataFolder;
        protected TdsServer m_Server;

        /// <summary>
        /// Runs before the first instance is built, so the settings path is set before any test
        /// reaches the INI classes.
        /// </summary>
        static WatchTestBase() {
            INISystem.INIFileFolderPath = s_Folder;
        }

        protected WatchTestBase() {
            // Output of the previous test is removed so Records and LogLines see only this test's
            // files.
            foreach (string tempFolder in new[] { "Monitor", "Log" }) {
                if (Directory.Exists(Path.Combine(s_Folder, tempFolder))) Directory.Delete(Path.Combine(s_Folder, tempFolder), true);
            }
            Directory.CreateDirectory(s_Folder);
            // Agent and service settings are deleted so each test starts without them; WriteAgent
            // recreates the agent file when a test needs it.
            File.Delete(Path.Combine(s_Folder, INIAgentENV.c_FileName));
            File.Delete(Path.Combine(s_Folder, INIWatchSRV.c_FileName));
            // A new settings file holding only a comment line, so no connections from earlier
            // tests remain; Refresh then reloads it into the static members.
            File.WriteAllText(Path.Combine(s_Folder, INISQLServerWatch.c_FileName), "; " + Guid.NewGuid() + "\n");
            INISQLServerWatch.Refresh();
            // A new data folder per test keeps databases made by earlier tests out of the server's
            // listing.
            m_DataFolder = Path.Combine(s_Folder, "data-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose() {
            m_Server?.Dispose();
        }

        protected void StartServer(int inPort = 0) {
            // Port 0 lets the server pick a port; LaterTryThatSucceedsIsLogged passes a fixed one
            // to start a server where a connection already points.
            m_Server = new TdsServer(m_DataFolder, inPort, c_UserCD, c_Password);
        }

        protected static int FreePort() {
            // Binds port 0 on loopback to get a port the system reports as free, then releases it;
            // nothing listens there afterwards, so connections to it fail.
            System.Net.Sockets.TcpListener tempListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            tempListener.Start();
            int tempPort = ((System.Net.IPEndPoint)tempListener.LocalEndpoint).Port;
            tempListener.Stop();
            return tempPort;
        }

        protected void Exec(string inDBName, string inSQL, params object[] inValues) {
            Directory.CreateDirectory(m_DataFolder);
            // Each database is one SQLite file named after it; Pooling=False closes the file for
            // real when the using block ends, so the server can open it.
            using (SqliteConnection tempConnection = new SqliteConnection("Data Source=" + Path.Combine(m_DataFolder, inDBName + ".db") + ";Pooling=False")) {
                tempConnection.Open();
                SqliteCommand tempCommand = tempConnection.CreateCommand();
                tempCommand.CommandText = inSQL;
                // Values bind in order to @p0, @p1 and so on.
                for (int i = 0; i < inValues.Length; i++) tempCommand.Parameters.AddWithValue("@p" + i, inValues[i]);
                tempCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A database with a table of 3 rows and its catalogue rows: a data file of 1024 pages
        /// and a log file of 256, both unlimited; 40 pages reserved and 30 used.
        /// </summary>
        protected void MakeDB(string inDBName, long inMaxSizeInBytes = 0) {
            // Reserved pages add up as 30 + 10 = 40 and used pages as 25 + 5 = 30; the 'old' file
            // row is offline. @p1 stores the size cap as text, 0 by default.
            Exec(inDBName, @"CREATE TABLE orders (id INTEGER); INSERT INTO orders VALUES (1), (2), (3);
                CREATE TABLE sys_database_files (name, type, type_desc, state, state_desc, size, max_size, growth, physical_name);
                INSERT INTO sys_database_files VALUES (@p0, 0, 'ROWS', 0, 'ONLINE', 1024, -1, 128, 'd.mdf'), ('log', 1, 'LOG', 0, 'ONLINE', 256, -1, 10, 'l.ldf'), ('old', 0, 'ROWS', 6, 'OFFLINE', 9999, 1, 0, 'o.mdf');
                CREATE TABLE sys_objects (object_id, name, type); INSERT INTO sys_objects VALUES (7, 'orders', 'U'), (8, 'idx', 'IT');
                CREATE TABLE sys_dm_db_partition_stats (object_id, index_id, row_count, reserved_page_count, used_page_count);
                INSERT INTO sys_dm_db_partition_stats VALUES (7, 1, 3, 30, 25), (8, 2, 3, 10, 5);
                CREATE TABLE database_properties (name, property, value); INSERT INTO database_properties VALUES (@p0, 'Edition', 'Basic'), (@p0, 'MaxSizeInBytes', @p1);", inDBName, inMaxSizeInBytes.ToString());
        }

        protected INISQLConnection NewConnection(SQLHostTypeCode inSQLHostType, string inDBName, params string[] inQuerys) {
            INISQLConnection tempConnection = new INISQLConnection(inSQLHostType);
            tempConnection.NodeID = "node1";
            tempConnection.FQDN = "127.0.0.1";
            // With no server started, the port comes from FreePort, where nothing listens, so
            // every open fails.
            tempConnection.Port = m_Server?.Port ?? FreePort();
            tempConnection.DBName = inDBName;
            tempConnection.UserCD = c_UserCD;
            tempConnection.Password = c_Password;
            // The %...% tokens are filled from the connection's fields; the quotes keep the
            // semicolon in the password inside the value.
            tempConnection.ConnectionString = "Data Source=%FQDN%,%Port%;Database=%DBName%;User ID=%UserCD%;Password=\"%Password%\";Connection Timeout=%Timeout%;Pooling=false;";
            for (int i = 0; i < inQuerys.Length; i++) {
                INISQLQuery tempQuery = new INISQLQuery();
                // Queries are named Q0, Q1 and so on in the order given; tests look them up by
                // these codes.
                tempQuery.QueryCD = "Q" + i;
                tempQuery.QueryString = inQuerys[i];
                tempConnection.INISQLQueryList.Add(tempQuery);
            }
            return tempConnection;
        }

        protected static void SaveConnections(params INISQLConnection[] inConnections) {
            // Replaces the static list rather than adding to it; Save then writes it to the
            // settings file that the task reads.
            INISQLServerWatch.INISQLConnectionList.Clear();
            INISQLServerWatch.INISQLConnectionList.AddRange(inConnections);
            INISQLServerWatch.UpdateDBInformations();
            INISQLServerWatch.Save();
        }

        /// <summary>
        /// Does the watch service's part: installs the task and runs one pass.
        /// </summary>
        protected static WTCSQLServer NewTask(NTServiceBase inNTServiceBase = null) {
            INIWatchSRV tempINIWatchSRV = new INIWatchSRV();
            // The service passed in is the one StopDemandEndsTheRetryWait demands a stop on; the
            // other tests get a fresh one.
            WTCSQLServer tempTask = new WTCSQLServer(tempINIWatchSRV, WTCSQLServer.Install(tempINIWatchSRV), inNTServiceBase ?? new NTServiceBase(), "owner");
            tempTask.Initialize();
            return tempTask;
        }

        protected static void RunPass(params INISQLConnection[] inConnections) {
            SaveConnections(inConnections);
            WTCSQLServer tempTask = NewTask();
            // A pass that returns anything but 0 fails the test here.
            Assert.Equal(0, tempTask.Watch());
            tempTask.Finally();
        }

        protected static List<MonitorRecord> Records() {
            string tempFolder = Path.Combine(s_Folder, "Monitor");
            if (!Directory.Exists(tempFolder)) return new List<MonitorRecord>();
            // Sorted by file name so the order is stable; Kind is the second underscore-separated
            // part of the name.
            return Directory.GetFiles(tempFolder).OrderBy(f => f).Select(f => {
                MonitorRecord tempRecord = JsonSerializer.Deserialize<MonitorRecord>(File.ReadAllText(f));
                tempRecord.Kind = Path.GetFileName(f).Split('_')[1];
                return tempRecord;
            }).ToList();
        }

        protected static MonitorRecord Space(string inDBName) {
            return Records().Single(r => r.Kind == "MNTDBSpace" && r.DBName == inDBName);
        }

        protected static List<string[]> LogLines() {
            string tempPath = Path.Combine(s_Folder, "Log", WTCSQLServer.MyTaskCD + ".log");
            if (!File.Exists(tempPath)) return new List<string[]>();
            // The first two tab-separated fields are dropped, so element 0 of each line is the log
            // number and the later elements are its values.
            return File.ReadAllLines(tempPath).Select(l => l.Split('\t').Skip(2).ToArray()).ToList();
        }

        protected static List<string> LogNumbers() {
            return LogLines().Select(l => l[0]).ToList();
        }

        protected static void WriteAgent(string inText) {
            File.WriteAllText(Path.Combine(s_Folder, INIAgentENV.c_FileName), inText);
        }
    }
}
