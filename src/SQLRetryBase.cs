/*
 * Base class for each unit of monitoring SQL work. DoSQL opens a new connection from
 * GetConnectionString, runs the subclass's DoAccess, and retries SqlExceptions judged transient on
 * non-local hosts, waiting between attempts while watching for a stop request. A failure that is
 * not retried is written as an MNTDBQuery record with elapsed time -1. DoingDBName and
 * DoingQueryName on the connection settings name the work in log messages. The last Azure activity
 * ID is held in a static field shared by all instances.
 */
using System;
using System.Data.SqlClient;
using System.Threading;
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Monitor;

namespace lorrevia.com.UCS.Watch {
    public abstract class SQLRetryBase {
        private static UTCDateTime s_DBNameErrorOccurredTime = UTCDateTime.InitialDateTime;

        private WTCSQLServer m_WTCSQLServer;
        private INISQLConnection m_INISQLConnection;

        /// <summary>
        /// Because this field is static, a change of activity ID is logged once across all
        /// instances rather than once per object.
        /// </summary>
        private static string s_LastActivityID = string.Empty;

        public static void ClearDBNameError() {
            s_DBNameErrorOccurredTime = UTCDateTime.InitialDateTime;
        }

        public WTCSQLServer WTCSQLServer {
            get {
                return m_WTCSQLServer;
            }
        }

        public INISQLConnection INISQLConnection {
            get {
                return m_INISQLConnection;
            }
        }

        public SQLRetryBase(WTCSQLServer inWTCSQLServer, INISQLConnection inINISQLConnection) {
            m_WTCSQLServer = inWTCSQLServer;
            m_INISQLConnection = inINISQLConnection;
        }

        /// <summary>
        /// Returns true after DoAccess completes. Returns false when a stop is requested during a
        /// wait, or when an error is final. retryTime starts at MinDateTime, so the first attempt
        /// runs at once.
        /// </summary>
        public bool DoSQL() {
            int retryCount = 0;
            UTCDateTime retryTime = UTCDateTime.MinDateTime;


            while (true) {
                // The wait polls in short sleep intervals instead of one long sleep, so a stop
                // demand is noticed while a retry is pending.
                if (retryTime.DateTime > UTCDateTime.NowDateTime.DateTime) {
                    if (m_WTCSQLServer.StateOfStopDemand) {
                        return false;
                    }

                    Thread.Sleep(BRGEnvironments.DefaultServiceSleepIntervalMilliSeconds);
                    continue;
                }

                // This stays true until Open succeeds, which lets IsRetryError tell connection
                // failures apart from query failures.
                bool isConnectionError = true;
                string activityID = string.Empty;

                try {
                    using (SqlConnection sqlConnection = new SqlConnection(GetConnectionString())) {
                        sqlConnection.Open();
                        isConnectionError = false;

                        // For Azure hosts, CONTEXT_INFO is read as text and message 3300 is logged
                        // only when its value differs from the last one seen.
                        if (m_INISQLConnection.SQLHostType == SQLHostTypeCode.Azure_SQLServer) {
                            using (SqlCommand sqlContextCommand = sqlConnection.CreateCommand()) {
                                sqlContextCommand.CommandText = @"SELECT CONVERT(NVARCHAR(36), CONTEXT_INFO())";
                                activityID = sqlContextCommand.ExecuteScalar().ToString();
                                if (activityID != s_LastActivityID) {
                                    m_WTCSQLServer.LogWriterForWTC.WriteLogInformationMessage(3300, new String[] { activityID });
                                    s_LastActivityID = activityID;
                                }
                            }
                        }

                        DoAccess(sqlConnection);

                        // A success that needed retries is logged as warning 3200.
                        if (retryCount > 0) {
                            m_WTCSQLServer.LogWriterForWTC.WriteLogWarningMessage(3200, new string[] { m_INISQLConnection.DoingDBName });
                        }
                        break;
                    }
                } catch (SqlException e) {
                    int retryIntervalSeconds;
                    if (IsRetryError(isConnectionError, e, retryCount, out retryIntervalSeconds)) {
                        retryCount++;
                        // The counter is raised before the check. With a maximum of 3, the fourth
                        // retryable failure makes retryCount 4, so at most 4 attempts are made
                        // before the error is written.
                        if (retryCount <= INISQLServerWatch.AzureRetryErrorMaximumCount) {
                            retryTime = new UTCDateTime(UTCDateTime.NowDateTime.DateTime.AddSeconds(retryIntervalSeconds));
                            continue;
                        }
                    }
                    WriteError(activityID, e);
                    return false;
                } catch (Exception e) {
                    WriteError(activityID, e);
                    return false;
                }
            }
            return true;
        }

        protected virtual string GetConnectionString() {
            return INISQLConnection.EditedConnectionString;
        }

        /// <summary>
        /// Local hosts never retry, but Azure and RDS hosts both use these rules. A connection
        /// failure retries whenever the always-retry setting is on. Otherwise the error retries
        /// when any of its error numbers is in AzureRetryErrorCodes. Warning 3100 or 3101 is logged
        /// with the 1-based attempt number even when the retry limit will then stop the retry.
        /// </summary>
        private bool IsRetryError(bool inConnectionError, SqlException inSqlException, int inRetryCount, out int outRetryIntervalSeconds) {
            outRetryIntervalSeconds = 0;

            if (m_INISQLConnection.SQLHostType == SQLHostTypeCode.Local_SQLServer) {
                return false;
            }

            if (inConnectionError && INISQLServerWatch.IsAlwaysRequiredAzureConnectionRetry) {
                int retryCount = inRetryCount + 1;
                m_WTCSQLServer.LogWriterForWTC.WriteLogWarningMessage(3100, new string[] { m_INISQLConnection.DoingDBName, m_INISQLConnection.DoingQueryName, retryCount.ToString(), UserException.GetSQLErrorMessage(inSqlException) });
                outRetryIntervalSeconds = INISQLServerWatch.AzureRetryConnectionErrorIntervalSeconds;
                return true;
            }

            foreach (SqlError sqlError in inSqlException.Errors) {
                foreach (int errorCode in INISQLServerWatch.AzureRetryErrorCodes) {
                    if (sqlError.Number == errorCode) {
                        int retryCount = inRetryCount + 1;
                        m_WTCSQLServer.LogWriterForWTC.WriteLogWarningMessage(3101, new string[] {m_INISQLConnection.DoingDBName, m_INISQLConnection.DoingQueryName, retryCount.ToString(), UserException.GetSQLErrorMessage(inSqlException)});
                        outRetryIntervalSeconds = INISQLServerWatch.AzureRetryQueryErrorIntervalSeconds;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The failure record has empty query text, 0 rows and -1 ms. Its activity ID is empty on
        /// non-Azure hosts or when the failure came before the ID was read.
        /// </summary>
        private void WriteError(string inActivityID, Exception inException) {
            new MNTDBQuery(WatcherTypeCode.SQLServerWatchAgent, m_INISQLConnection.NodeID, m_INISQLConnection.DoingDBName, m_INISQLConnection.DoingQueryName, String.Empty, 0, -1, "Activity ID:" + inActivityID + Environment.NewLine + Environment.NewLine + UserException.GetExceptionMessage(inException)).SaveUCSMonitorFile();
        }

        public abstract void DoAccess(SqlConnection inSqlConnection);
    }
}
