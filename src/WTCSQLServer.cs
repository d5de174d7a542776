/*
 * A scheduled watch task that monitors the configured SQL Server connections. Each Watch call
 * reloads the settings and, on multi-instance nodes, goes on only when this node is primary. For
 * each connection it either lists databases through master or uses the configured database, then
 * dispatches by host type to the Azure, RDS or local routine. Each routine first records database
 * space and runs the matching configured queries only if that succeeds. A stop demand is checked
 * between steps, and DoingDBName and DoingQueryName are set before each step so that logs name the
 * current work.
 */
using System;
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Monitor;
using lorrevia.com.UCS.Common;
using lorrevia.com.UCS.WebGate;

namespace lorrevia.com.UCS.Watch {

    public enum SQLHostTypeCode { 
        Local_SQLServer=100,
        Azure_SQLServer=200,
        RDS_SQLServer=300
    }

    public class WTCSQLServer : WTCBase {
        private const String c_MyTaskCD = "UCSSQLServerWatch";
        private const String c_MyTaskName = "SQL Server Watching";

        public static String MyTaskCD {
            get { return c_MyTaskCD; }
        }

        public static String MyTaskName {
            get { return c_MyTaskName; }
        }

        public override String TaskCD {
            get { return MyTaskCD; }
        }

        public override String TaskName {
            get { return MyTaskName; }
        }

        /// <summary>
        /// Last known primary state, null until the first check. It is used to log changes of state
        /// and as the answer when the web call fails.
        /// </summary>
        private Nullable<bool> m_BeforePrimary = null;

        /// <summary>
        /// Primary state cached for a single Watch call; it is reset at the start of every call.
        /// </summary>
        private Nullable<bool> m_CurrentPrimary = null;

        /// <summary>
        /// Registers the task to run every 5 minutes, with return code 0 as the only normal code.
        /// </summary>
        public static INIWatchTask Install(INIWatchSRV inINIWatchSRV) {
            INIWatchTask iniWatchTask = new INIWatchTask(new INIWatchSRV().INIWatchTasks);
            iniWatchTask.TaskCD = c_MyTaskCD;
            iniWatchTask.TaskName = c_MyTaskName;
            iniWatchTask.ModuleType = INIWatchTask.ModuleTypeCode.UCS;
            iniWatchTask.WatchDLLType = INIWatchTask.WatchDLLTypeCode.WTCSQLServer;
            iniWatchTask.IntervalSeconds = 5*60;
            iniWatchTask.UseReturnCodeCheck = true;
            iniWatchTask.NormalCodeList.Clear();
            iniWatchTask.NormalCodeList.Add(0);
            iniWatchTask.MaximumRuntimeSeconds = -1;
            inINIWatchSRV.InstallTask(iniWatchTask);
            return iniWatchTask;
        }

        public static void Uninstall(INIWatchSRV inINIWatchSRV) {
            inINIWatchSRV.UninstallTask(c_MyTaskCD);
        }

        /// <summary>
        /// True only when the task is registered.
        /// </summary>
        public static bool EnableSQLServerWatch(INIWatchSRV inINIWatchSRV) {
            if (inINIWatchSRV.FoundINIWatchTask(c_MyTaskCD) == null) {
                return false;
            }
            return true;
        }

        public WTCSQLServer(INIWatchSRV inINIWatchSRV, INIWatchTask inINIWatchTask, NTServiceBase inNTServiceBase, String inOwnerCD)
            : base(inINIWatchSRV, inINIWatchTask, inNTServiceBase, MyTaskCD, inOwnerCD) {

        }

        /// <summary>
        /// The primary states are cleared so that the first Watch logs message 1100 and checks
        /// again.
        /// </summary>
        public override void Initialize() {
            base.Initialize();
            LogWriterForWTC.WriteLogInformationMessage(1000);

            INISQLServerWatch.Refresh();

            m_BeforePrimary =null;
            m_CurrentPrimary = null;
        }

        public override int Watch() {
            INISQLServerWatch.Refresh();
            // With no connections configured, the method returns before any primary check.
            if (INISQLServerWatch.INISQLConnectionList.Count == 0) {
                return 0;
            }

            m_CurrentPrimary = null;
            // Single-instance nodes skip the primary check entirely.
            if ((INIAgentENV.IsMultiInstanceNode) && (!doGetPrimary())) {
                return 0;
            }

            foreach (INISQLConnection iniSQLConnection in INISQLServerWatch.INISQLConnectionList) {
                iniSQLConnection.DoingQueryName = String.Empty;

                if (StateOfStopDemand) {
                    break;
                }

                // An empty DBName means every database. The names are listed through master, and
                // DoingDBName is updated before each database is dispatched.
                if (iniSQLConnection.DBName.Length == 0) {
                    iniSQLConnection.DoingDBName = INISQLConnection.c_SQLServer_SystemDB_master;         //DB List Master
                    string[] dbNames = doGetDBNames(iniSQLConnection);

                    if (StateOfStopDemand) {
                        break;
                    }

                    // Null means the listing failed, and DoSQL has already recorded that failure,
                    // so this connection is skipped.
                    if (dbNames != null) {
                        SQLRetryBase.ClearDBNameError();
                        foreach (string dbName in dbNames) {
                            if (StateOfStopDemand) {
                                break;
                            }

                            iniSQLConnection.DoingDBName = dbName;
                            if (iniSQLConnection.SQLHostType == SQLHostTypeCode.Azure_SQLServer) {
                                doAzureWatch(iniSQLConnection);
                            } else if (iniSQLConnection.SQLHostType == SQLHostTypeCode.RDS_SQLServer) {
                                doRDSWatch(iniSQLConnection);
                            } else {
                                doSQLServerWatch(iniSQLConnection);
                            }
                        }
                    }
                } else {
                    if (iniSQLConnection.SQLHostType == SQLHostTypeCode.Azure_SQLServer) {
                        doAzureWatch(iniSQLConnection);
                    } else if (iniSQLConnection.SQLHostType == SQLHostTypeCode.RDS_SQLServer) {
                        doRDSWatch(iniSQLConnection);
                    } else {
                        doSQLServerWatch(iniSQLConnection);
                    }
                }
            }
            return 0;
        }


        /// <summary>
        /// The first call logs 1100 and assumes non-primary. If the web call fails, the last known
        /// state is returned and not cached. State changes are logged: false to true gives 2000,
        /// and true to false gives 2100.
        /// </summary>
        private bool doGetPrimary() {
            if (m_CurrentPrimary != null) {
                return m_CurrentPrimary.Value;
            }


            if (m_BeforePrimary == null) {
                m_BeforePrimary = false;
                LogWriterForWTC.WriteLogInformationMessage(1100);
            }

            bool isPrimary;
            using (UCSWebProxy ucsWebProxy = new UCSWebProxy()) {
                if (ucsWebProxy.GetIsPrimary(out isPrimary) == false) {
                    LogWriterForWTC.WriteLogWarningMessage(2900, new string[] { ucsWebProxy.ResultMessage });
                    return m_BeforePrimary.Value;
                }
            }

            if (isPrimary) {
                if (m_BeforePrimary.Value == false) {
                    LogWriterForWTC.WriteLogInformationMessage(2000);
                    m_BeforePrimary = true;
                }
            } else {
                if (m_BeforePrimary.Value) {
                    LogWriterForWTC.WriteLogInformationMessage(2100);
                    m_BeforePrimary = false;
                }
            }

            m_CurrentPrimary = isPrimary;
            return isPrimary;
        }

        /// <summary>
        /// Returns null when the listing fails.
        /// </summary>
        private String[] doGetDBNames(INISQLConnection inINISQLConnection) {
            SQLGetDBNames sqlGetDBNames = new SQLGetDBNames(this, inINISQLConnection);
            if (sqlGetDBNames.DoSQL() == false) {
                return null;
            }

            return sqlGetDBNames.DBNames;
        }

        private void doSQLServerWatch(INISQLConnection inINISQLConnection) {
            inINISQLConnection.DoingQueryName = inINISQLConnection.DBSpaceMonitorQueryCD;

            if (StateOfStopDemand) {
                return;
            }

            // Creating this object already fetches log space when log watching is on.
            SQLServer_DBSpace sqlServer_DBSpace = new SQLServer_DBSpace(this, inINISQLConnection);
            if (sqlServer_DBSpace.DoSQL() == false) {
                return;
            }

            foreach (INISQLQuery iniSQLQuery in inINISQLConnection.INISQLQueryList) {
                if (StateOfStopDemand) {
                    return;
                }

                inINISQLConnection.DoingQueryName = iniSQLQuery.QueryCD;
                // A query runs when it names no database or names the current one, so a query tied
                // to database X runs only during X's pass. Each query's result is ignored, so one
                // failure does not stop the others.
                if (iniSQLQuery.DBName.Length == 0 || iniSQLQuery.DBName == inINISQLConnection.DoingDBName) {
                    SQLQuery sqlQuery = new SQLQuery(this, inINISQLConnection, iniSQLQuery);
                    sqlQuery.DoSQL();
                }
            }
        }

        /// <summary>
        /// The Azure size step runs first, and its MaximumDBSize is passed to the space step; the
        /// space step is skipped if the size step fails.
        /// </summary>
        private void doAzureWatch(INISQLConnection inINISQLConnection) {
            inINISQLConnection.DoingQueryName = inINISQLConnection.DBSpaceMonitorQueryCD;

            SQLAzure_DBSize sqlAzure_DBSize = new SQLAzure_DBSize(this,inINISQLConnection);
            if (sqlAzure_DBSize.DoSQL() == false) {
                return;
            }

            if (StateOfStopDemand) {
                return;
            }

            SQLAzure_DBSpace sqlAzure_DBSpace = new SQLAzure_DBSpace(this,inINISQLConnection,-1,sqlAzure_DBSize.MaximumDBSize);
            if (sqlAzure_DBSpace.DoSQL() == false) {
                return;
            }

            foreach (INISQLQuery iniSQLQuery in inINISQLConnection.INISQLQueryList) {
                if (StateOfStopDemand) {
                    return;
                }

                inINISQLConnection.DoingQueryName = iniSQLQuery.QueryCD;
                if (iniSQLQuery.DBName.Length == 0 || iniSQLQuery.DBName == inINISQLConnection.DoingDBName) {
                    SQLQuery sqlQuery = new SQLQuery(this, inINISQLConnection, iniSQLQuery);
                    sqlQuery.DoSQL();
                }
            }
        }

        /// <summary>
        /// RDS hosts record only the partition-based space before running the queries.
        /// </summary>
        private void doRDSWatch(INISQLConnection inINISQLConnection) {
            inINISQLConnection.DoingQueryName = inINISQLConnection.DBSpaceMonitorQueryCD;

            SQLRDS_DBSpace sqlRDS_DBSpace = new SQLRDS_DBSpace(this,inINISQLConnection);
            if (sqlRDS_DBSpace.DoSQL() == false) {
                return;
            }

            foreach (INISQLQuery iniSQLQuery in inINISQLConnection.INISQLQueryList) {
                if (StateOfStopDemand) {
                    return;
                }

                inINISQLConnection.DoingQueryName = iniSQLQuery.QueryCD;
                if (iniSQLQuery.DBName.Length == 0 || iniSQLQuery.DBName == inINISQLConnection.DoingDBName) {
                    SQLQuery sqlQuery = new SQLQuery(this, inINISQLConnection, iniSQLQuery);
                    sqlQuery.DoSQL();
                }
            }
        }

        public override void Finally() {
            base.Finally();
            LogWriterForWTC.WriteLogInformationMessage(9000);
        }
    }
}
