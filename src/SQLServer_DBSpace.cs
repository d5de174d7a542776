/*
 * Reports data-file space, and optionally log space, for one database on the local SQL Server
 * path. When log watching is on, the constructor runs SQLLogSpace's own DoSQL straight away, so
 * log usage percentages are fetched before this object's DoSQL runs. DoAccess combines the file
 * sizes and limits from GetDBFileSpace with the page usage from GetDBSpace, then writes the data,
 * query and log monitor files.
 */
using System;
using System.Data.SqlClient;
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Monitor;

namespace lorrevia.com.UCS.Watch
{
    public class SQLServer_DBSpace:SQLRetryBase
    {
        public SQLLogSpace SQLLogSpace { get; private set; }

        public SQLServer_DBSpace(WTCSQLServer inWTCSQLServer, INISQLConnection inINISQLConnection):base(inWTCSQLServer,inINISQLConnection)
        {
            // When log watching is off, SQLLogSpace stays null; DoAccess returns before reaching
            // it in that case. The result of DoSQL here is ignored.
            if (INISQLConnection.WatchTransactionLog) {
                SQLLogSpace = new SQLLogSpace(WTCSQLServer, INISQLConnection);
                SQLLogSpace.DoSQL();
            }
        }

        public override void DoAccess(SqlConnection inSqlConnection)
        {
            long rowsAllocateSizeBytes;
            long rowsMaxSizeBytes;
            long logAllocateSizeBytes;
            long logMaxSizeBytes;

            SQLCommon.GetDBFileSpace(inSqlConnection, INISQLConnection.DBSpaceMonitorCommandTimeoutSeconds, out rowsAllocateSizeBytes, out rowsMaxSizeBytes, out logAllocateSizeBytes, out logMaxSizeBytes);

            long allocateSizeBytes;
            long usedSizeBytes;
            string queryString;
            int resultCount;
            long accessMilliSeconds;

            SQLCommon.GetDBSpace(inSqlConnection, INISQLConnection.DBSpaceMonitorCommandTimeoutSeconds, out allocateSizeBytes, out usedSizeBytes, out queryString, out resultCount, out accessMilliSeconds);

            // With auto-sizing, an unlimited (-1) file maximum becomes the allocated file size and
            // a finite file maximum is kept. Without auto-sizing, the configured size replaces it.
            if (INISQLConnection.AutoSizing_DBMaximumSize) {
                if (rowsMaxSizeBytes == -1) {
                    rowsMaxSizeBytes = rowsAllocateSizeBytes;
                }
            } else {
                rowsMaxSizeBytes = INISQLConnection.DBMaximumSizeBytes;
            }

            string rowsDBName;
            if (INISQLConnection.WatchTransactionLog) {
                rowsDBName = INISQLConnection.RowsDBName.Replace(INISQLConnection.c_ReplaceDBName, INISQLConnection.DoingDBName);
            } else {
                rowsDBName = INISQLConnection.DoingDBName;
            }

            // The allocated and used bytes here come from partition page counts; the file-level
            // allocation only supplies the fallback maximum.
            new MNTDBSpace(WatcherTypeCode.SQLServerWatchAgent, INISQLConnection.NodeID, rowsDBName, rowsMaxSizeBytes, allocateSizeBytes, usedSizeBytes).SaveUCSMonitorFile();
            new MNTDBQuery(WatcherTypeCode.SQLServerWatchAgent, INISQLConnection.NodeID, INISQLConnection.DoingDBName, INISQLConnection.DBSpaceMonitorQueryCD, queryString, resultCount, accessMilliSeconds, String.Empty).SaveUCSMonitorFile();

            if (!INISQLConnection.WatchTransactionLog) {
                return;
            }

            if (INISQLConnection.AutoSizing_LogMaximumSize) {
                if (logMaxSizeBytes == -1) {
                    logMaxSizeBytes = logAllocateSizeBytes;
                }
            } else {
                logMaxSizeBytes = INISQLConnection.LogMaximumSizeBytes;
            }

            // The log's used bytes are its file size times the used percent. For example,
            // 104,857,600 bytes at 25.5% give 26,738,688 bytes. When the database has no log
            // entry, warning 4000 is logged and used equals allocated.
            long logUsedSizeBytes = logAllocateSizeBytes;
            SQLLogSpace_Member sqlLogSpace_Member = SQLLogSpace.GetSQLLogSpace_Member(INISQLConnection.DoingDBName);
            if (sqlLogSpace_Member == null) {
                WTCSQLServer.LogWriterForWTC.WriteLogWarningMessage(4000, new String[]{INISQLConnection.DoingDBName});
            } else {
                logUsedSizeBytes = (long)((logUsedSizeBytes * sqlLogSpace_Member.LogUsedPercent) / 100D);
            }

            string logDBName = INISQLConnection.LogDBName.Replace(INISQLConnection.c_ReplaceDBName, INISQLConnection.DoingDBName);
            new MNTDBSpace(WatcherTypeCode.SQLServerWatchAgent, INISQLConnection.NodeID, logDBName, logMaxSizeBytes, logAllocateSizeBytes, logUsedSizeBytes).SaveUCSMonitorFile();
        }

    }
}
