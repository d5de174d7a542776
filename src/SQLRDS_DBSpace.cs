/*
 * Reports space for one RDS database. Inside the retry framework it runs SQLCommon.GetDBSpace,
 * then writes two monitor files: one with the maximum, allocated and used bytes, and one with the
 * query text, row count and elapsed time.
 */
using System;
using System.Data.SqlClient;
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Monitor;

namespace lorrevia.com.UCS.Watch
{
    public class SQLRDS_DBSpace:SQLRetryBase
    {
        public SQLRDS_DBSpace(WTCSQLServer inWTCSQLServer,INISQLConnection inINISQLConnection) : base(inWTCSQLServer,inINISQLConnection)
        {
            
        }

        public override void DoAccess(SqlConnection inSqlConnection)
        {
            long allocateSizeBytes;
            long usedSizeBytes;
            string queryString;
            int resultCount;
            long accessMilliSeconds;

            SQLCommon.GetDBSpace(inSqlConnection,INISQLConnection.DBSpaceMonitorCommandTimeoutSeconds,out allocateSizeBytes,out usedSizeBytes,out queryString,out resultCount,out accessMilliSeconds);

            long dbMaximumSizeBytes;
            // No file-level limits are read on this path. With auto-sizing the reported maximum is
            // simply the allocated size, so it can never be smaller than the allocation.
            if (INISQLConnection.AutoSizing_DBMaximumSize) {
                dbMaximumSizeBytes = allocateSizeBytes;
            } else {
                dbMaximumSizeBytes = INISQLConnection.DBMaximumSizeBytes;
            }

            string rowsDBName;
            // When the transaction log is watched, the data entry's name comes from the RowsDBName
            // template with the placeholder replaced by the current database. Otherwise the plain
            // database name is used.
            if (INISQLConnection.WatchTransactionLog) {
                rowsDBName = INISQLConnection.RowsDBName.Replace(INISQLConnection.c_ReplaceDBName, INISQLConnection.DoingDBName);
            } else {
                rowsDBName = INISQLConnection.DoingDBName;
            }

            new MNTDBSpace(WatcherTypeCode.SQLServerWatchAgent, INISQLConnection.NodeID, rowsDBName, dbMaximumSizeBytes, allocateSizeBytes, usedSizeBytes).SaveUCSMonitorFile();
            new MNTDBQuery(WatcherTypeCode.SQLServerWatchAgent, INISQLConnection.NodeID, INISQLConnection.DoingDBName, INISQLConnection.DBSpaceMonitorQueryCD, queryString, resultCount, accessMilliSeconds, String.Empty).SaveUCSMonitorFile();
        }

    }
}
