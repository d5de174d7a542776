/*
 * Runs the watch pass end to end against the TDS server and checks the monitor files and log
 * numbers it leaves. The tests cover how the maximum size is chosen per host type: data file size
 * for local, allocated pages for RDS, the database property for Azure, or a fixed value when auto
 * sizing is off. They also cover transaction log records, database listing and filtering, error
 * recording, cloud retries, stopping during a retry wait and the primary check on multi-instance
 * nodes. Each test sets the static watch settings it needs after the base constructor has reloaded
 * them.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Watch;
using Xunit;

namespace lorrevia.com.UCS.Watch.Tests {

    public class WatchTests : WatchTestBase {
        /// <summary>
        /// Bytes per page; MakeDB's 1024-page data file comes out as 1024 × 8192 = 8388608 bytes.
        /// </summary>
        private const long c_Page = 8192;

        private static MonitorRecord Query(string inDBName, string inQueryCD) {
            return Records().Single(r => r.Kind == "MNTDBQuery" && r.DBName == inDBName && r.QueryCD == inQueryCD);
        }

        private static void WaitForLog(string inNumber) {
            // Polls every 100 ms for up to 300 tries, about 30 seconds, then asserts, so a timeout
            // fails naming the missing number.
            for (int i = 0; i < 300 && !LogNumbers().Contains(inNumber); i++) Thread.Sleep(100);
            Assert.Contains(inNumber, LogNumbers());
        }

        [Fact]
        public void LocalNamedDatabaseRecordsSpaceAndCheckQueries() {
            StartServer();
            MakeDB("sales");
            MakeDB("stock");
            // The first query returns two result sets; Q0's count of 4 below is the 3 order rows
            // plus the one row of select 1.
            INISQLConnection tempSales = NewConnection(SQLHostTypeCode.Local_SQLServer, "sales", "select * from orders; select 1", "select 2");
            // Q1 is pointed at another database, and the assertion below shows no record with Q1
            // appears at all.
            tempSales.INISQLQueryList[1].DBName = "stock";
            INISQLConnection tempStock = NewConnection(SQLHostTypeCode.Local_SQLServer, "stock");
            tempStock.AutoSizing_DBMaximumSize = false;
            tempStock.DBMaximumSizeBytes = 123456;
            RunPass(tempSales, tempStock);

            // With auto sizing, a local database's maximum is its unlimited data file's 1024
            // pages; allocated and used are the 40 reserved and 30 used pages.
            MonitorRecord tempSpace = Space("sales");
            Assert.Equal(new[] { 1024 * c_Page, 40 * c_Page, 30 * c_Page }, new[] { tempSpace.MaximumBytes, tempSpace.AllocatedBytes, tempSpace.UsedBytes });
            // Auto sizing is off for stock, so the fixed DBMaximumSizeBytes is taken as it is.
            Assert.Equal(123456, Space("stock").MaximumBytes);
            Assert.Equal(2, Query("sales", "*SpaceMonitor").RecordCount);
            Assert.Equal(4, Query("sales", "Q0").RecordCount);
            Assert.Equal("", Query("sales", "Q0").ErrorMessage);
            Assert.DoesNotContain(Records(), r => r.QueryCD == "Q1");
            Assert.Equal(new[] { "1000", "9000" }, LogNumbers());
        }

        [Fact]
        public void TransactionLogIsRecordedUnderItsOwnName() {
            StartServer();
            MakeDB("sales");
            MakeDB("stock");
            // master holds the log space rows; the name is upper case with a trailing space and
            // still matches sales. 2.0 MB is 2097152 bytes = 256 pages, and 25% of that is 64
            // pages.
            Exec("master", "CREATE TABLE sqlperf_logspace (database_name, log_size_mb, log_space_used_percent, status); INSERT INTO sqlperf_logspace VALUES ('SALES ', 2.0, 25.0, 0)");
            INISQLConnection tempSales = NewConnection(SQLHostTypeCode.Local_SQLServer, "sales");
            tempSales.WatchTransactionLog = true;
            INISQLConnection tempStock = NewConnection(SQLHostTypeCode.Local_SQLServer, "stock");
            tempStock.WatchTransactionLog = true;
            tempStock.AutoSizing_LogMaximumSize = false;
            tempStock.LogMaximumSizeBytes = 999;
            // LogDBName is a pattern; %DBName% becomes stock, giving the record name "log of
            // stock".
            tempStock.LogDBName = "log of %DBName%";
            RunPass(tempSales, tempStock);

            // With the transaction log watched, the sales records are named sales[Data] and
            // sales[Log].
            Assert.Equal(1024 * c_Page, Space("sales[Data]").MaximumBytes);
            MonitorRecord tempLog = Space("sales[Log]");
            Assert.Equal(new[] { 256 * c_Page, 256 * c_Page, 64 * c_Page }, new[] { tempLog.MaximumBytes, tempLog.AllocatedBytes, tempLog.UsedBytes });
            tempLog = Space("log of stock");
            // stock has no row in sqlperf_logspace; its maximum is the fixed 999, its allocated
            // and used both come out as 256 pages, and only stock gets log 4000.
            Assert.Equal(new[] { 999, 256 * c_Page, 256 * c_Page }, new[] { tempLog.MaximumBytes, tempLog.AllocatedBytes, tempLog.UsedBytes });
            Assert.Contains(LogLines(), l => l.SequenceEqual(new[] { "4000", "stock" }));
            Assert.DoesNotContain(LogLines(), l => l.SequenceEqual(new[] { "4000", "sales" }));
        }

        [Fact]
        public void AllDatabasesAreListedFilteredAndWatchedByHostType() {
            StartServer();
            // MODEL is among the databases but gets a record from neither connection.
            foreach (string tempDBName in new[] { "Sales", "stock", "archive", "rdsadmin", "MODEL" }) MakeDB(tempDBName);
            // An empty DBName watches every listed database; the filter drops archive even though
            // it is written in another case.
            INISQLConnection tempLocal = NewConnection(SQLHostTypeCode.Local_SQLServer, "");
            tempLocal.FilterDatabases = new[] { "ARCHIVE" };
            INISQLConnection tempRDS = NewConnection(SQLHostTypeCode.RDS_SQLServer, "");
            tempRDS.NodeID = "rds";
            tempRDS.SelectDB_Enable = true;
            // RDS picks from a select list matched without regard to case; rdsadmin is named but
            // gets no record, and with the filter off archive stays.
            tempRDS.SelectDatabases = new[] { "SALES", "rdsadmin", "Archive" };
            tempRDS.FilterDB_Enable = false;
            RunPass(tempLocal, tempRDS);

            // Names appear in the server's own casing. Local maxima are 1024 pages, RDS maxima the
            // 40 allocated pages.
            string[] tempExpected = { "node1 Sales " + 1024 * c_Page, "node1 rdsadmin " + 1024 * c_Page, "node1 stock " + 1024 * c_Page, "rds Sales " + 40 * c_Page, "rds archive " + 40 * c_Page };
            Assert.Equal(tempExpected.OrderBy(s => s), Records().Where(r => r.Kind == "MNTDBSpace").Select(r => r.NodeID + " " + r.DBName + " " + r.MaximumBytes).OrderBy(s => s));
        }

        [Fact]
        public void AzureTakesItsSizeCapFromTheDatabaseProperties() {
            StartServer();
            // The second argument is stored in database_properties as MaxSizeInBytes.
            MakeDB("sales", 5000000);
            MakeDB("stock", 7000000);
            INISQLConnection tempStock = NewConnection(SQLHostTypeCode.Azure_SQLServer, "stock");
            tempStock.AutoSizing_DBMaximumSize = false;
            tempStock.DBMaximumSizeBytes = 8000000;
            RunPass(NewConnection(SQLHostTypeCode.Azure_SQLServer, "sales", "select * from orders"), tempStock);

            MonitorRecord tempSpace = Space("sales");
            // Azure's maximum is the 5000000 from the properties, not a page count.
            Assert.Equal(new[] { 5000000, 40 * c_Page, 30 * c_Page }, new[] { tempSpace.MaximumBytes, tempSpace.AllocatedBytes, tempSpace.UsedBytes });
            Assert.Equal(8000000, Space("stock").MaximumBytes);
            Assert.Equal(3, Query("sales", "Q0").RecordCount);
            Assert.Equal(2, Query("stock", "*SpaceMonitor").RecordCount);
            Guid tempSessionID;
            // The second value of log 3300 must parse as a GUID.
            Assert.True(Guid.TryParse(LogLines().First(l => l[0] == "3300")[1], out tempSessionID));
        }

        [Fact]
        public void RDSNamedDatabaseTakesTheAllocatedSizeAsItsMaximum() {
            StartServer();
            MakeDB("sales");
            INISQLConnection tempSales = NewConnection(SQLHostTypeCode.RDS_SQLServer, "sales", "select * from orders");
            tempSales.WatchTransactionLog = true;
            RunPass(tempSales);

            MonitorRecord tempSpace = Space("sales[Data]");
            // For RDS the maximum equals the 40 allocated pages, not the data file's 1024.
            Assert.Equal(new[] { 40 * c_Page, 40 * c_Page, 30 * c_Page }, new[] { tempSpace.MaximumBytes, tempSpace.AllocatedBytes, tempSpace.UsedBytes });
            Assert.Equal(3, Query("sales", "Q0").RecordCount);
            Assert.Equal(3, Records().Count);
        }

        [Fact]
        public void FailuresAreRecordedAndThePassGoesOn() {
            // SqlClient itself retries a failed open after 10 seconds where the timeout allows.
            INISQLServerWatch.DefaultConnectionTimeoutSeconds = 2;
            StartServer();
            MakeDB("sales");
            // The first connection names a database the server lacks; the second runs a failing
            // query before a good one.
            RunPass(NewConnection(SQLHostTypeCode.Local_SQLServer, "gone"), NewConnection(SQLHostTypeCode.Local_SQLServer, "sales", "select * from missing", "select * from orders"));

            // A failed open is recorded under *SpaceMonitor with the server's message.
            Assert.Contains("Cannot open database \"gone\"", Query("gone", "*SpaceMonitor").ErrorMessage);
            Assert.Contains("no such table: missing", Query("sales", "Q0").ErrorMessage);
            // Q1 still runs after Q0 failed, and the space record is still written.
            Assert.Equal(3, Query("sales", "Q1").RecordCount);
            Assert.Equal(40 * c_Page, Space("sales").AllocatedBytes);
        }

        [Fact]
        public void CloudConnectionFailuresAreRetriedUpToTheMaximumAndLocalOnesNever() {
            // 2 retries mean 3 tries of the Azure connection; no server is started, so every open
            // fails.
            INISQLServerWatch.AzureRetryErrorMaximumCount = 2;
            INISQLServerWatch.AzureRetryConnectionErrorIntervalSeconds = 0;
            INISQLServerWatch.DefaultConnectionTimeoutSeconds = 1;
            RunPass(NewConnection(SQLHostTypeCode.Azure_SQLServer, "sales"), NewConnection(SQLHostTypeCode.Local_SQLServer, "stock"));

            // Each failed try is logged, the last one too, before the count is checked.
            Assert.Equal(new[] { "sales 1", "sales 2", "sales 3" }, LogLines().Where(l => l[0] == "3100").Select(l => l[1] + " " + l[3]));
            // The filtered list above holds only sales lines, so the local stock connection logged
            // no 3100, yet both failures are recorded.
            Assert.NotEqual("", Query("sales", "*SpaceMonitor").ErrorMessage);
            Assert.NotEqual("", Query("stock", "*SpaceMonitor").ErrorMessage);
        }

        [Fact]
        public void LaterTryThatSucceedsIsLogged() {
            // No server at first: the Azure open fails and logs 3100, then a server starts on the
            // port the connection points at and the retry a second later succeeds.
            INISQLServerWatch.AzureRetryConnectionErrorIntervalSeconds = 1;
            INISQLServerWatch.DefaultConnectionTimeoutSeconds = 1;
            MakeDB("sales");
            INISQLConnection tempSales = NewConnection(SQLHostTypeCode.Azure_SQLServer, "sales");
            SaveConnections(tempSales);
            WTCSQLServer tempTask = NewTask();
            // Watch runs in the background so the server can be started while the pass waits to
            // retry.
            Task tempPass = Task.Run(() => tempTask.Watch());
            WaitForLog("3100");
            StartServer(tempSales.Port);
            Assert.True(tempPass.Wait(60000));
            // Log 3200 marks the later try for sales that succeeded.
            Assert.Contains(LogLines(), l => l.SequenceEqual(new[] { "3200", "sales" }));
            Assert.Equal(40 * c_Page, Space("sales").AllocatedBytes);
        }

        [Fact]
        public void QueryErrorsOnTheRetryListAreRetried() {
            // One retry allowed, with no wait between tries.
            INISQLServerWatch.AzureRetryErrorMaximumCount = 1;
            INISQLServerWatch.AzureRetryQueryErrorIntervalSeconds = 0;
            StartServer();
            MakeDB("sales");
            // Error 40613 is on the retry list; 50001 is not.
            const string c_Unavailable = "THROW 40613, 'Database is not currently available', 1;";
            RunPass(NewConnection(SQLHostTypeCode.Azure_SQLServer, "sales", c_Unavailable, "THROW 50001, 'Not on the list', 1;"), NewConnection(SQLHostTypeCode.Local_SQLServer, "sales", c_Unavailable));

            // Two 3101 lines, both for Q0, tries 1 and 2; Azure's Q1 logs no 3101 line.
            Assert.Equal(new[] { "Q0 1", "Q0 2" }, LogLines().Where(l => l[0] == "3101").Select(l => l[2] + " " + l[3]));
            // Two Q0 records carry the error: Azure's, still failing after its retry, and the
            // local one.
            Assert.Equal(2, Records().Count(r => r.QueryCD == "Q0" && r.ErrorMessage.Contains("not currently available")));
            Assert.Contains("Not on the list", Query("sales", "Q1").ErrorMessage);
        }

        [Fact]
        public void StopDemandEndsTheRetryWait() {
            // A 600-second wait would outlast the 10-second limit below, so finishing in time
            // shows the stop demand cut the wait short.
            INISQLServerWatch.AzureRetryConnectionErrorIntervalSeconds = 600;
            INISQLServerWatch.DefaultConnectionTimeoutSeconds = 1;
            SaveConnections(NewConnection(SQLHostTypeCode.Azure_SQLServer, "sales"), NewConnection(SQLHostTypeCode.Azure_SQLServer, "stock"));
            NTServiceBase tempService = new NTServiceBase();
            WTCSQLServer tempTask = NewTask(tempService);
            Task tempPass = Task.Run(() => tempTask.Watch());
            WaitForLog("3100");
            tempService.DemandStop();
            Assert.True(tempPass.Wait(10000));
            // Only the first try was logged: neither the retry nor the stock connection ran, and
            // no record was written.
            Assert.Single(LogLines(), l => l[0] == "3100");
            Assert.Empty(Records());
        }

        [Fact]
        public void OnlyThePrimaryOfAMultiInstanceNodeWatches() {
            StartServer();
            MakeDB("sales");
            SaveConnections(NewConnection(SQLHostTypeCode.Local_SQLServer, "sales"));
            // Multi-instance without IsPrimary: the pass writes nothing.
            WriteAgent("IsMultiInstanceNode=True\n");
            WTCSQLServer tempTask = NewTask();
            tempTask.Watch();
            Assert.Empty(Records());
            WriteAgent("IsMultiInstanceNode=True\nIsPrimary=True\n");
            tempTask.Watch();
            tempTask.Watch();
            // Two passes as primary leave 4 monitor files; the non-primary pass after them adds
            // none.
            Assert.Equal(4, Records().Count);
            WriteAgent("IsMultiInstanceNode=True\nIsPrimary=False\n");
            tempTask.Watch();
            Assert.Equal(4, Records().Count);
            // The log numbers of all four passes, in the order they were written.
            Assert.Equal(new[] { "1000", "1100", "2900", "2000", "2100" }, LogNumbers());
        }

        [Fact]
        public void GetDBNamesListsTheNonSystemDatabases() {
            StartServer();
            foreach (string tempDBName in new[] { "sales", "ReportServer", "msdb", "rdsadmin" }) MakeDB(tempDBName);
            // No Database in this connection string; GetDBNames lists the server's databases
            // itself.
            using (SqlConnection tempConnection = new SqlConnection("Data Source=127.0.0.1," + m_Server.Port + ";User ID=" + c_UserCD + ";Password=\"" + c_Password + "\";")) {
                tempConnection.Open();
                // Local drops msdb but keeps rdsadmin and ReportServer; the expected order puts
                // "ReportServer" before "rdsadmin", as ordinal sorting does.
                Assert.Equal(new[] { "ReportServer", "rdsadmin", "sales" }, SQLGetDBNames.GetDBNames(tempConnection, SQLHostTypeCode.Local_SQLServer, 30));
                // RDS drops rdsadmin as well.
                Assert.Equal(new[] { "ReportServer", "sales" }, SQLGetDBNames.GetDBNames(tempConnection, SQLHostTypeCode.RDS_SQLServer, 30));
            }
        }
    }
}
