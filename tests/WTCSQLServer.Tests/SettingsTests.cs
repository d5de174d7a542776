/*
 * Tests the SQL Server watch task's settings in two groups. SettingsTests works through the static
 * INISQLServerWatch and the settings file in s_Folder: defaults when the file is missing, which
 * values Save writes, and when Refresh reloads. It also checks that Install and Uninstall change
 * the task record in the watch service's file. DefinitionTests checks how one connection record is
 * encoded into numbered BSTRX slots and read back, how records shorter than the current layout
 * load, how connection strings are edited, and how query text is split into statements. Both
 * classes get s_Folder, NewConnection and SaveConnections from WatchTestBase.
 */
using System;
using System.IO;
using System.Linq;
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Watch;
using Xunit;

namespace lorrevia.com.UCS.Watch.Tests {

    /// <summary>
    /// INISQLServerWatch keeps its state in static members, so values set in one test are still
    /// there in the next unless that test resets them or reloads the file.
    /// </summary>
    public class SettingsTests : WatchTestBase {
        /// <summary>
        /// Reads the raw file so a test can check what Save actually wrote, separately from what
        /// the static members hold in memory.
        /// </summary>
        private static string SettingsText() {
            return File.ReadAllText(Path.Combine(s_Folder, INISQLServerWatch.c_FileName));
        }

        [Fact]
        public void NoFileGivesTheDefaults() {
            // With the file deleted, Refresh is expected to drop whatever earlier tests left and
            // fall back to every default, including an empty connection list.
            File.Delete(Path.Combine(s_Folder, INISQLServerWatch.c_FileName));
            INISQLServerWatch.Refresh();
            Assert.Equal(30, INISQLServerWatch.DefaultConnectionTimeoutSeconds);
            Assert.Equal(30, INISQLServerWatch.DefaultCommandTimeoutSeconds);
            Assert.True(INISQLServerWatch.IsAlwaysRequiredAzureConnectionRetry);
            // Assert.Equal compares sequences, so the 15 default retry codes must match in this
            // exact order, not just as a set.
            Assert.Equal(new[] { 40197, 40501, 40544, 40549, 40550, 40551, 40552, 40553, 40613, 20, 64, 233, 10053, 10054, 10060 }, INISQLServerWatch.AzureRetryErrorCodes);
            Assert.Equal(5, INISQLServerWatch.AzureRetryErrorMaximumCount);
            Assert.Equal(5, INISQLServerWatch.AzureRetryConnectionErrorIntervalSeconds);
            Assert.Equal(10, INISQLServerWatch.AzureRetryQueryErrorIntervalSeconds);
            Assert.Empty(INISQLServerWatch.INISQLConnectionList);
        }

        [Fact]
        public void ChangedValuesAreSavedAloneAndReadBackWhenTheFileChanges() {
            // The command timeout is set to its default of 30 and the connection timeout to 12.
            // The assertions below expect Save to write only values that differ from their
            // defaults: the file gets DefaultConnectionTimeoutSeconds=12 but no
            // DefaultCommandTimeoutSeconds line.
            INISQLServerWatch.DefaultCommandTimeoutSeconds = 30;
            INISQLServerWatch.DefaultConnectionTimeoutSeconds = 12;
            // The code list is expected in the file comma-joined, as
            // AzureRetryErrorCodes=40613,10054.
            INISQLServerWatch.AzureRetryErrorCodes = new[] { 40613, 10054 };
            INISQLServerWatch.Save();
            string tempText = SettingsText();
            Assert.Contains("DefaultConnectionTimeoutSeconds=12", tempText);
            Assert.Contains("AzureRetryErrorCodes=40613,10054", tempText);
            Assert.DoesNotContain("DefaultCommandTimeoutSeconds", tempText);
            Assert.DoesNotContain("AzureRetryErrorMaximumCount", tempText);

            // An unchanged file keeps unsaved values; a changed one is loaded again.
            INISQLServerWatch.DefaultConnectionTimeoutSeconds = 99;
            // 99 is set but not saved, and the file has not changed since Save, so this Refresh
            // should leave 99 in place.
            INISQLServerWatch.Refresh();
            Assert.Equal(99, INISQLServerWatch.DefaultConnectionTimeoutSeconds);
            // The file is rewritten with one extra line, so its text differs from what was saved.
            // This Refresh must reload: the saved 12 replaces the unsaved 99, the new line gives
            // 2, and the saved pair of codes comes back.
            File.WriteAllText(Path.Combine(s_Folder, INISQLServerWatch.c_FileName), tempText + "AzureRetryErrorMaximumCount=2\n");
            INISQLServerWatch.Refresh();
            Assert.Equal(12, INISQLServerWatch.DefaultConnectionTimeoutSeconds);
            Assert.Equal(2, INISQLServerWatch.AzureRetryErrorMaximumCount);
            Assert.Equal(new[] { 40613, 10054 }, INISQLServerWatch.AzureRetryErrorCodes);
        }

        [Fact]
        public void ConnectionsAreSavedEncodedAndReadBackEqual() {
            // One connection changes WatchTransactionLog away from its default. The second has an
            // empty DB name and no queries, so both a filled-in and a bare record are
            // round-tripped.
            INISQLConnection tempConnection = NewConnection(SQLHostTypeCode.Azure_SQLServer, "sales", "select 1");
            tempConnection.WatchTransactionLog = true;
            INISQLConnection tempAll = NewConnection(SQLHostTypeCode.Local_SQLServer, "");
            SaveConnections(tempConnection, tempAll);
            // The DB name must not show up as plain text in the file, so records are expected to
            // be stored in encoded form.
            Assert.DoesNotContain("sales", SettingsText());
            Assert.Equal(2, INISQLServerWatch.DBInformations.Length);

            // Appending a line that starts with ';' changes the file's text without adding a key,
            // which makes the next Refresh actually reload. Comparing EncodeString values then
            // checks both the fields and the order of the loaded connections.
            File.AppendAllText(Path.Combine(s_Folder, INISQLServerWatch.c_FileName), "; touched\n");
            INISQLServerWatch.Refresh();
            Assert.Equal(new[] { tempConnection.EncodeString, tempAll.EncodeString }, INISQLServerWatch.INISQLConnectionList.Select(c => c.EncodeString));

            // After Clear, Save is expected to leave out the DBInformations key entirely, and
            // reloading that file must give an empty list.
            INISQLServerWatch.Clear();
            INISQLServerWatch.Save();
            Assert.DoesNotContain("DBInformations=", SettingsText());
            File.AppendAllText(Path.Combine(s_Folder, INISQLServerWatch.c_FileName), "; touched\n");
            INISQLServerWatch.Refresh();
            Assert.Empty(INISQLServerWatch.INISQLConnectionList);
        }

        [Fact]
        public void InstallEnablesTheTaskAndUninstallDisablesIt() {
            // Each new INIWatchSRV reads UCSWatchSRV.ini again, so checks made through a fresh
            // instance prove that Install or Uninstall saved the change to the file, not only to
            // memory.
            INIWatchSRV tempINIWatchSRV = new INIWatchSRV();
            Assert.False(WTCSQLServer.EnableSQLServerWatch(tempINIWatchSRV));
            WTCSQLServer.Install(tempINIWatchSRV);
            INIWatchTask tempTask = new INIWatchSRV().FoundINIWatchTask(WTCSQLServer.MyTaskCD);
            Assert.True(WTCSQLServer.EnableSQLServerWatch(new INIWatchSRV()));
            Assert.Equal(INIWatchTask.WatchDLLTypeCode.WTCSQLServer, tempTask.WatchDLLType);
            // Install is expected to record an interval of 300 seconds and a return code of 0 as
            // the only normal one.
            Assert.Equal(300, tempTask.IntervalSeconds);
            Assert.Equal(new[] { 0 }, tempTask.NormalCodeList);
            // Uninstall goes through the first instance, which removes the task from its own list
            // and saves that list. A fresh instance must then no longer find the task.
            WTCSQLServer.Uninstall(tempINIWatchSRV);
            Assert.False(WTCSQLServer.EnableSQLServerWatch(new INIWatchSRV()));
        }
    }

    public class DefinitionTests : WatchTestBase {
        /// <summary>
        /// Slots splits an encoded connection into its items and FromSlots joins items back.
        /// Together they let a test edit single slots or cut a record short to imitate an older
        /// layout.
        /// </summary>
        private static string[] Slots(INISQLConnection inConnection) {
            return new BSTRX(inConnection.EncodeString, BSTRX.StringStyle.Plain).Items;
        }

        private static INISQLConnection FromSlots(string[] inSlots) {
            return new INISQLConnection(new BSTRX(inSlots).Plain);
        }

        [Fact]
        public void ConnectionRoundTripsWithItsQueries() {
            // The first query holds a CRLF and a semicolon inside quotes; the round trip must give
            // both query strings back unchanged.
            INISQLConnection tempConnection = NewConnection(SQLHostTypeCode.RDS_SQLServer, "sales", "select 1;\r\nselect 'a;b'", "select 2");
            tempConnection.INISQLQueryList[1].DBName = "stock";
            tempConnection.INISQLQueryList[1].CommandTimeoutSeconds = 7;
            tempConnection.WatchTransactionLog = true;
            tempConnection.AutoSizing_DBMaximumSize = false;
            tempConnection.DBMaximumSizeBytes = 5000;
            tempConnection.FilterDatabases = new[] { "Archive" };
            tempConnection.SelectDB_Enable = true;
            tempConnection.SelectDatabases = new[] { "sales", "stock" };
            tempConnection.RowsDBName = "%DBName%-rows";

            // Rebuilding from EncodeString and getting the same EncodeString back means every
            // field set above survives encoding.
            INISQLConnection tempCopy = new INISQLConnection(tempConnection.EncodeString);
            Assert.Equal(tempConnection.EncodeString, tempCopy.EncodeString);
            Assert.Equal(SQLHostTypeCode.RDS_SQLServer, tempCopy.SQLHostType);
            Assert.Equal(5000, tempCopy.DBMaximumSizeBytes);
            Assert.Equal(new[] { "Archive" }, tempCopy.FilterDatabases);
            Assert.Equal("%DBName%-rows", tempCopy.RowsDBName);
            // LogDBName is never set here, so the copy is expected to carry the default
            // %DBName%[Log].
            Assert.Equal("%DBName%[Log]", tempCopy.LogDBName);
            Assert.Equal(new[] { "select 1;\r\nselect 'a;b'", "select 2" }, tempCopy.INISQLQueryList.Select(q => q.QueryString));
            Assert.Equal("stock", tempCopy.INISQLQueryList[1].DBName);
            Assert.Equal(7, tempCopy.INISQLQueryList[1].CommandTimeoutSeconds);
            // Defaults are stored empty.
            Assert.Equal("", Slots(tempCopy)[26]);
            Assert.Equal("", Slots(NewConnection(SQLHostTypeCode.Local_SQLServer, ""))[19]);
        }

        [Fact]
        public void OlderShorterRecordsLoadWithTheDefaults() {
            // Starts from a full Azure record and changes slots 1, 17, 18 and 21, so each cut
            // below shows which slots a record of that length still reads.
            string[] tempSlots = Slots(NewConnection(SQLHostTypeCode.Azure_SQLServer, "sales"));
            tempSlots[1] = "102";
            tempSlots[17] = "False";
            tempSlots[18] = "777";
            tempSlots[21] = "45";

            // With 16 items, slots 17, 18 and 21 are absent, so each field stored after slot 15
            // comes back at its default. Slot 1 is still present, so "102" gives Azure_SQLServer.
            INISQLConnection tempOld = FromSlots(tempSlots.Take(16).ToArray());
            Assert.False(tempOld.WatchTransactionLog);
            Assert.True(tempOld.AutoSizing_LogMaximumSize);
            Assert.Equal(INISQLConnection.DefaultFilterDatabases, tempOld.FilterDatabases);
            Assert.Equal(30, tempOld.GetAllDBCommandTimeoutSeconds);
            Assert.True(tempOld.FilterDB_Enable);
            Assert.Equal("%DBName%[Data]", tempOld.RowsDBName);
            Assert.Equal(SQLHostTypeCode.Azure_SQLServer, tempOld.SQLHostType);
            // Changing slot 1 to "101" gives Local_SQLServer, so the host type is read from that
            // slot.
            tempSlots[1] = "101";
            Assert.Equal(SQLHostTypeCode.Local_SQLServer, FromSlots(tempSlots.Take(16).ToArray()).SQLHostType);

            // Slots 17 and 18 are read only from 19 items on, slot 21 only from 22.
            Assert.True(FromSlots(tempSlots.Take(18).ToArray()).AutoSizing_LogMaximumSize);
            Assert.Equal(777, FromSlots(tempSlots.Take(19).ToArray()).LogMaximumSizeBytes);
            // At 21 items the command timeout stays at the default of 30; at 22, slot 21's 45 is
            // used.
            Assert.Equal(30, FromSlots(tempSlots.Take(21).ToArray()).GetAllDBCommandTimeoutSeconds);
            Assert.Equal(45, FromSlots(tempSlots.Take(22).ToArray()).GetAllDBCommandTimeoutSeconds);
        }

        [Fact]
        public void DataSizeBelowOneSwitchesBackToAutomatic() {
            INISQLConnection tempConnection = NewConnection(SQLHostTypeCode.Local_SQLServer, "sales");
            tempConnection.AutoSizing_DBMaximumSize = false;
            // A manual size of -1 is expected to come back as automatic sizing with 0 bytes. A
            // positive manual log size of 4096 keeps its value.
            tempConnection.DBMaximumSizeBytes = -1;
            tempConnection.AutoSizing_LogMaximumSize = false;
            tempConnection.LogMaximumSizeBytes = 4096;
            INISQLConnection tempCopy = new INISQLConnection(tempConnection.EncodeString);
            Assert.True(tempCopy.AutoSizing_DBMaximumSize);
            Assert.Equal(0, tempCopy.DBMaximumSizeBytes);
            Assert.Equal(4096, tempCopy.LogMaximumSizeBytes);
        }

        [Fact]
        public void EditedConnectionStringsAndTimeoutsFallBackToTheSettings() {
            // Each placeholder is replaced by its argument: %FQDN% becomes db.example, %Port%
            // 1444, %DBName% sales, %UserCD% sa, %Password% pw and %Timeout% 9.
            Assert.Equal("S=db.example,1444;D=sales;U=sa;P=pw;T=9;", INISQLConnection.GetEditedConnectionString("S=%FQDN%,%Port%;D=%DBName%;U=%UserCD%;P=%Password%;T=%Timeout%;", "db.example", 1444, "sales", "sa", "pw", 9));
            // Defaults of 11 and 22 are set so that the fall-backs below can be told apart from
            // the file defaults of 30.
            INISQLServerWatch.DefaultConnectionTimeoutSeconds = 11;
            INISQLServerWatch.DefaultCommandTimeoutSeconds = 22;
            INISQLConnection tempConnection = NewConnection(SQLHostTypeCode.Local_SQLServer, "");
            tempConnection.ConnectionString = "D=%DBName%;T=%Timeout%";
            tempConnection.DoingDBName = "stock";
            // With no timeout of its own, the connection fills %Timeout% with the default of 11.
            // The master variant puts master in place of the DB name being worked on.
            Assert.Equal("D=stock;T=11", tempConnection.EditedConnectionString);
            Assert.Equal("D=master;T=11", tempConnection.EditedConnectionString4Master);
            Assert.Equal(22, tempConnection.DBSpaceMonitorCommandTimeoutSeconds);
            Assert.Equal(22, new INISQLQuery().CommandTimeoutSeconds);
            // An explicit 0 is kept as 0 rather than replaced by the default of 11.
            tempConnection.ConnectionTimeoutSeconds = 0;
            Assert.Equal("D=stock;T=0", tempConnection.EditedConnectionString);
            Assert.Equal("*SpaceMonitor", tempConnection.DBSpaceMonitorQueryCD);
        }

        [Fact]
        public void QuerysSplitStatementsAndKeepQuotedSemicolons() {
            // Semicolons inside quotes do not split a statement, the empty statement between ';;'
            // is dropped, and the empty lines between select 2 and select 3 also end a statement.
            // Each result is trimmed and ends with ';'.
            Assert.Equal(new[] { "select 'a;b';", "select 2;", "select 3;" }, INISQLQuery.GetQuerys("select 'a;b';;select 2\r\n\r\n select 3 "));
            // This three-item record has no DB name slot, so DBName comes back empty and the
            // single statement gains its ';'.
            INISQLQuery tempQuery = new INISQLQuery(new BSTRX(new[] { "Q", "select 1", "-1" }).Plain);
            Assert.Equal("", tempQuery.DBName);
            Assert.Equal(new[] { "select 1;" }, tempQuery.Querys);
            // Setting Querys splits the text again. QueryString joins the statements with no space
            // between them, as "select 4;select 5;".
            tempQuery.Querys = new[] { "select 4; select 5" };
            Assert.Equal("select 4;select 5;", tempQuery.QueryString);
            Assert.Equal(new[] { "select 4;", "select 5;" }, tempQuery.Querys);
        }
    }
}
