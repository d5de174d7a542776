/*
 * Holds the settings of one SQL Server monitoring connection and turns them to and from a single
 * 28-slot BSTRX string. The EncodeString getter writes the raw fields, keeping -1 timeouts and
 * empty placeholders as they are. Its setter reads them back and fills defaults for any trailing
 * slots a shorter string lacks. Property getters resolve those stored values: a -1 timeout falls
 * back to an INISQLServerWatch default, and an empty space-monitor query code falls back to
 * *SpaceMonitor. Connection strings come from a template by replacing %FQDN%, %Port%, %DBName%,
 * %UserCD%, %Password% and %Timeout%, using DoingDBName or master as the database. Each connection
 * owns a list of INISQLQuery objects, which are serialized together inside one slot.
 */
using System;
using System.Collections.Generic;

using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.BRGNTService;
using lorrevia.com.UCS.Common;

namespace lorrevia.com.UCS.Watch
{
    /// <summary>
    /// There are two ways to build one. The host-type constructor fills every default. The string
    /// constructor runs the EncodeString setter. Neither assigns DoingDBName or DoingQueryName, so
    /// both start null.
    /// </summary>
    public class INISQLConnection
    {
        /// <summary>
        /// ノードID
        /// </summary>
        private string m_NodeID;
        /// <summary>
        /// ホスト
        /// </summary>
        private SQLHostTypeCode m_SQLHostType;
        /// <summary>
        /// FQDN
        /// </summary>
        private string m_FQDN;
        /// <summary>
        /// ポート
        /// </summary>
        private int m_Port;
        /// <summary>
        /// DB名
        /// </summary>
        private string m_DBName;
        /// <summary>
        /// 監視中のDB名
        /// </summary>
        private string m_DoingDBName;
        /// <summary>
        /// 監視中のQuery名
        /// </summary>
        private string m_DoingQueryName;
        /// <summary>
        /// 全てのDB
        /// </summary>
        public const string c_AllDatabases = "Query Databases";
        /// <summary>
        /// Windows認証を使う
        /// </summary>
        private bool m_UseWindowsAuthentication;
        /// <summary>
        /// ユーザーコード
        /// </summary>
        private string m_UserCD;
        /// <summary>
        /// パスワード
        /// </summary>
        private string m_Password;
        /// <summary>
        /// 接続文字列
        /// </summary>
        private string m_ConnectionString;
        /// <summary>
        /// マスター等を見ずに記述する場合、接続文字列の%DBName%を置き換えます。
        /// %Timeout%は常にタイムアウトに置き換えます
        /// </summary>
        public const string c_SQLServer_SystemDB_master = "master";
        /// <summary>
        /// 実行を中断するまでの秒数
        /// -1は監視に定義された値を使う
        /// </summary>
        private int m_ConnectionTimeoutSeconds;
        /// <summary>
        /// 最大サイズ（自動的に設定される）
        /// </summary>
        private bool m_AutoSizing_DBMaximumSize;
        /// <summary>
        /// 指定された最大サイズ
        /// </summary>
        private long m_DBMaximumSizeBytes;
        /// <summary>
        /// DBサイズ監視クエリーCD
        /// </summary>
        private const string c_DefaultDBSpaceMonitorQueryCD = "*SpaceMonitor";
        /// <summary>
        /// An empty value makes the DBSpaceMonitorQueryCD getter return
        /// c_DefaultDBSpaceMonitorQueryCD. EncodeString stores the raw field, so an empty value is
        /// persisted as empty rather than as the default.
        /// </summary>
        private string m_DBSpaceMonitorQueryCD;
        /// <summary>
        /// DBサイズ監視クエリータイムアウト秒
        /// </summary>
        private int m_DBSpaceMonitorCommandTimeoutSeconds;
        /// <summary>
        /// クエリーリスト
        /// </summary>
        private List<INISQLQuery> m_INISQLQueryList;
        /// <summary>
        /// トランザクションログも監視する
        /// </summary>
        private bool m_WatchTransactionLog;
        /// <summary>
        /// 最大サイズ（自動的に設定される）
        /// </summary>
        private bool m_AutoSizing_LogMaximumSize;
        /// <summary>
        /// 指定された最大サイズ
        /// </summary>
        private long m_LogMaximumSizeBytes;
        /// <summary>
        /// 除外するDB名
        /// </summary>
        private const string c_FilterDatabases = "FilterDatabases";
        /// <summary>
        /// 除外するDB名
        /// </summary>
        private string[] m_FilterDatabases;
        /// <summary>
        /// デフォルトで除外するDB名
        /// </summary>
        private static string[] s_DefaultFilterDatabases;
        /// <summary>
        /// システムDB名
        /// </summary>
        private static string[] s_SystemDatabases;
        /// <summary>
        /// RDSのDB名
        /// </summary>
        private static string[] s_RDSDatabases;
        /// <summary>
        /// 全てのDBを取得するタイムアウト秒
        /// </summary>
        private int m_GetAllDBCommandTimeoutSeconds;

        /// <summary>
        /// クエリDB設定定義を有効にするかどうか
        /// </summary>
        private bool m_SelectDB_Enable;
        /// <summary>
        /// 設定されたDB名
        /// </summary>
        private string[] m_SelectDatabases;
        /// <summary>
        /// クエリDB設定定義を有効にした際に、除外設定も適用するかどうか
        /// </summary>
        private bool m_FilterDB_Enable;


        /// <summary>
        /// データベースサイズを測る際に置き換えるDB名
        /// </summary>
        public const string c_ReplaceDBName = "%DBName%";

        /// <summary>
        /// データベースサイズを測る際に置き換えるDB名
        /// </summary>
        private const string c_DefaultRowsDBName = "%DBName%[Data]";

        /// <summary>
        /// トランザクションログサイズを測る際に置き換えるDB名
        /// </summary>
        private const string c_DefaultLogDBName = "%DBName%[Log]";

        /// <summary>
        /// サーバー、DB
        /// </summary>
        public static int SortOrder(INISQLConnection inINISQLConnection1, INISQLConnection inINISQLConnection2)
        {
            // Orders first by FQDN and breaks ties by DBName, both with culture-sensitive
            // string.Compare. For example, (db1, Sales) sorts before (db1, Stock), and both sort
            // after (db0, Zeta).
            int tempResult = string.Compare(inINISQLConnection1.FQDN, inINISQLConnection2.FQDN);
            if (tempResult != 0)
            {
                return tempResult;
            }
            return string.Compare(inINISQLConnection1.DBName, inINISQLConnection2.DBName);
        }

        public bool IsNewObject
        {
            get
            {
                // True while NodeID is still the empty string the host-type constructor assigns.
                // An encoded string whose slot 0 is empty also loads as a new object.
                return m_NodeID.Length == 0;
            }
        }

        public string NodeID
        {
            get
            {
                return m_NodeID;
            }
            set
            {
                m_NodeID = value;
            }
        }

        /// <summary>
        /// 種類
        /// </summary>
        public SQLHostTypeCode SQLHostType
        {
            get
            {
                return m_SQLHostType;
            }
        }

        /// <summary>
        /// FQDN
        /// </summary>
        public string FQDN
        {
            get
            {
                return m_FQDN;
            }
            set
            {
                m_FQDN = value;
            }
        }

        /// <summary>
        /// ポート
        /// </summary>
        public int Port
        {
            get
            {
                return m_Port;
            }
            set
            {
                m_Port = value;
            }
        }

        /// <summary>
        /// DB名
        /// </summary>
        public string DBName
        {
            get
            {
                return m_DBName;
            }
            set
            {
                m_DBName = value;
            }
        }

        /// <summary>
        /// 監視中のDB名
        /// </summary>
        public string DoingDBName
        {
            get
            {
                // The first read copies DBName into the field. After that, a change to DBName is
                // not seen here until DoingDBName is set again, or set to null so the next read
                // copies it afresh.
                if (m_DoingDBName == null) m_DoingDBName = m_DBName;
                return m_DoingDBName;
            }
            set
            {
                m_DoingDBName = value;
            }
        }

        /// <summary>
        /// 監視中のQuery名
        /// </summary>
        public string DoingQueryName
        {
            get
            {
                return m_DoingQueryName;
            }
            set
            {
                m_DoingQueryName = value;
            }
        }

        public string EditedDBName
        {
            get
            {
                // An empty DBName is shown as c_AllDatabases (Query Databases) instead of a blank
                // name.
                if (m_DBName.Length == 0) return c_AllDatabases;
                return m_DBName;
            }
        }

        /// <summary>
        /// Windows認証を使う
        /// </summary>
        public bool UseWindowsAuthentication
        {
            get
            {
                return m_UseWindowsAuthentication;
            }
            set
            {
                m_UseWindowsAuthentication = value;
            }
        }

        /// <summary>
        /// ユーザーコード
        /// </summary>
        public string UserCD
        {
            get
            {
                return m_UserCD;
            }
            set
            {
                m_UserCD = value;
            }
        }

        /// <summary>
        /// パスワード
        /// </summary>
        public string Password
        {
            get
            {
                return m_Password;
            }
            set
            {
                m_Password = value;
            }
        }

        /// <summary>
        /// 接続文字列
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return m_ConnectionString;
            }
            set
            {
                m_ConnectionString = value;
            }
        }

        /// <summary>
        /// 編集済み接続文字列（ANSIに変換し、ワイルドカードを編集済みにする）
        /// </summary>
        public string EditedConnectionString
        {
            get
            {
                // Uses DoingDBName, which falls back to DBName, as the database. The timeout is
                // the resolved ConnectionTimeoutSeconds, so -1 itself is not written into the
                // string. Example: Server=%FQDN%,%Port%;Database=%DBName% with FQDN db1, port 1433
                // and DBName Sales gives Server=db1,1433;Database=Sales.
                return GetEditedConnectionString(ConnectionString, FQDN, Port, DoingDBName, UserCD, Password, ConnectionTimeoutSeconds);
            }
        }

        /// <summary>
        /// マスターで接続する場合の接続文字列
        /// </summary>
        public string EditedConnectionString4Master
        {
            get
            {
                // Uses the same template and credentials, but the database is always master,
                // whatever DBName or DoingDBName hold.
                return GetEditedConnectionString(ConnectionString, FQDN, Port, c_SQLServer_SystemDB_master, UserCD, Password, ConnectionTimeoutSeconds);
            }
        }

        /// <summary>
        /// 指定されたパラメータで編集した場合の文字列を取得する
        /// </summary>
        public static string GetEditedConnectionString(
            string inConnectionString,
            string inFQDN,
            int inPort,
            string inDBName,
            string inUserCD,
            string inPassword,
            int inTimeout)
        {
            // Each token is replaced at every occurrence, case-sensitively, in this fixed order. A
            // token absent from the template adds nothing, and any other %...% text is left as
            // written. Port and timeout are formatted with int.ToString.
            return inConnectionString
                    .Replace("%FQDN%", inFQDN)
                    .Replace("%Port%", inPort.ToString())
                    .Replace(INISQLConnection.c_ReplaceDBName, inDBName)
                    .Replace("%UserCD%", inUserCD)
                    .Replace("%Password%", inPassword)
                    .Replace("%Timeout%", inTimeout.ToString());
        }

        /// <summary>
        /// 実行を中断するまでの秒数
        /// -1は監視に定義された値を使う
        /// </summary>
        public int ConnectionTimeoutSeconds
        {
            get
            {
                // Only -1 is resolved. A value of 0 or any other negative number is returned
                // unchanged. The field keeps -1, so EncodeString stores -1 rather than whatever
                // the default currently is.
                if (m_ConnectionTimeoutSeconds == (-1)) return INISQLServerWatch.DefaultConnectionTimeoutSeconds;
                return m_ConnectionTimeoutSeconds;
            }
            set
            {
                m_ConnectionTimeoutSeconds = value;
            }
        }

        /// <summary>
        /// 最大サイズ（0は今のサイズ）
        /// </summary>
        public bool AutoSizing_DBMaximumSize
        {
            get
            {
                return m_AutoSizing_DBMaximumSize;
            }
            set
            {
                m_AutoSizing_DBMaximumSize = value;
            }
        }

        /// <summary>
        /// 指定された最大サイズ
        /// </summary>
        public long DBMaximumSizeBytes
        {
            get
            {
                return m_DBMaximumSizeBytes;
            }
            set
            {
                m_DBMaximumSizeBytes = value;
            }
        }

        /// <summary>
        /// 空欄の場合指定された文字列
        /// </summary>
        public string DBSpaceMonitorQueryCD
        {
            get
            {
                // Only the returned value is defaulted. The field stays empty, and EncodeString
                // writes slot 13 empty.
                if (m_DBSpaceMonitorQueryCD.Length == 0) return c_DefaultDBSpaceMonitorQueryCD;
                return m_DBSpaceMonitorQueryCD;
            }
            set
            {
                m_DBSpaceMonitorQueryCD = value;
            }
        }

        /// <summary>
        /// 実行を中断するまでの秒数、-1は監視に定義された値を使う
        /// </summary>
        public int DBSpaceMonitorCommandTimeoutSeconds
        {
            get
            {
                // A value of -1 resolves to the monitor-wide command timeout, not the connection
                // timeout used by ConnectionTimeoutSeconds.
                if (m_DBSpaceMonitorCommandTimeoutSeconds == (-1)) return INISQLServerWatch.DefaultCommandTimeoutSeconds;
                return m_DBSpaceMonitorCommandTimeoutSeconds;
            }
            set
            {
                m_DBSpaceMonitorCommandTimeoutSeconds = value;
            }
        }

        /// <summary>
        /// SQLリスト
        /// </summary>
        public List<INISQLQuery> INISQLQueryList
        {
            get
            {
                // Returns the list itself rather than a copy, so callers add or remove queries in
                // place. EncodeString serializes whatever the list holds when it is read.
                return m_INISQLQueryList;
            }
        }

        /// <summary>
        /// トランザクションログも監視する
        /// </summary>
        public bool WatchTransactionLog
        {
            get
            {
                return m_WatchTransactionLog;
            }
            set
            {
                m_WatchTransactionLog = value;
            }
        }

        /// <summary>
        /// 最大サイズ（0は今のサイズ）
        /// </summary>
        public bool AutoSizing_LogMaximumSize
        {
            get
            {
                return m_AutoSizing_LogMaximumSize;
            }
            set
            {
                m_AutoSizing_LogMaximumSize = value;
            }
        }

        /// <summary>
        /// 指定された最大サイズ
        /// </summary>
        public long LogMaximumSizeBytes
        {
            get
            {
                return m_LogMaximumSizeBytes;
            }
            set
            {
                m_LogMaximumSizeBytes = value;
            }
        }

        /// <summary>
        /// 除外するDB名
        /// </summary>
        public string[] FilterDatabases
        {
            get
            {
                return m_FilterDatabases;
            }
            set
            {
                m_FilterDatabases = value;
            }
        }

        /// <summary>
        /// デフォルトで除外するDB名
        /// </summary>
        public static string[] DefaultFilterDatabases
        {
            get
            {
                // Built on the first read and then reused. The constructor and the EncodeString
                // setter assign this same array rather than a copy, so writing into its elements
                // would change the default filter list of every instance holding it.
                if (s_DefaultFilterDatabases == null) s_DefaultFilterDatabases = new string[]
                {
                        "ReportServer",
                        "ReportServerTempDB"
                };
                return s_DefaultFilterDatabases;
            }
        }

        /// <summary>
        /// システムDB名
        /// </summary>
        public static string[] SystemDatabases
        {
            get
            {
                // Entries must stay lowercase, because IsSystemDatabases lowercases its input
                // before an exact comparison.
                if (s_SystemDatabases == null) s_SystemDatabases = new string[]
                {
                        c_SQLServer_SystemDB_master,
                        "model",
                        "msdb",
                        "tempdb"
                };
                return s_SystemDatabases;
            }
        }

        /// <summary>
        /// 指定されたDBがシステムDBかどうかを取得する
        /// </summary>
        public static bool IsSystemDatabases(string inDBName)
        {
            // Example: MSDB becomes msdb and matches, so the result is true. master2 matches no
            // entry exactly, so the result is false.
            string tempDBName = inDBName.ToLower();
            foreach (string tempCheckDBName in SystemDatabases)
            {
                if (tempDBName == tempCheckDBName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// RDSのDB
        /// </summary>
        public static string[] RDSDatabases
        {
            get
            {
                // Entries must stay lowercase, because IsRDSDatabases lowercases its input before
                // comparing.
                if (s_RDSDatabases == null) s_RDSDatabases = new string[]
                {
                        "rdsadmin",
                };
                return s_RDSDatabases;
            }
        }

        /// <summary>
        /// 指定されたDBがRDSのDBかどうかを取得する
        /// </summary>
        public static bool IsRDSDatabases(string inDBName)
        {
            // Like IsSystemDatabases, this is an exact match after lowercasing: RDSADMIN gives
            // true, rdsadmin_x gives false.
            string tempDBName = inDBName.ToLower();
            foreach (string tempCheckDBName in RDSDatabases)
            {
                if (tempDBName == tempCheckDBName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 全てのDBを取得するタイムアウト秒、-1は監視に定義された値を使う
        /// </summary>
        public int GetAllDBCommandTimeoutSeconds
        {
            get
            {
                // A value of -1 resolves to the monitor-wide command timeout. The field keeps -1
                // for EncodeString.
                if (m_GetAllDBCommandTimeoutSeconds == (-1)) return INISQLServerWatch.DefaultCommandTimeoutSeconds;
                return m_GetAllDBCommandTimeoutSeconds;
            }
            set
            {
                m_GetAllDBCommandTimeoutSeconds = value;
            }
        }

        /// <summary>
        /// クエリDB設定定義を有効にするかどうか
        /// </summary>
        public bool SelectDB_Enable
        {
            get
            {
                return m_SelectDB_Enable;
            }
            set
            {
                m_SelectDB_Enable = value;
            }
        }

        /// <summary>
        /// 設定されたDB名
        /// </summary>
        public string[] SelectDatabases
        {
            get
            {
                return m_SelectDatabases;
            }
            set
            {
                m_SelectDatabases = value;
            }
        }

        /// <summary>
        /// クエリDB設定定義を有効にした際に、除外設定も適用するかどうか
        /// </summary>
        public bool FilterDB_Enable
        {
            get
            {
                return m_FilterDB_Enable;
            }
            set
            {
                m_FilterDB_Enable = value;
            }
        }

        /// <summary>
        /// The default value, %DBName%[Data], contains the same token that c_ReplaceDBName names.
        /// EncodeString writes the default as an empty slot 25, and the setter turns an empty slot
        /// back into the default.
        /// </summary>
        public string RowsDBName
        {
            get;
            set;
        }

        /// <summary>
        /// Handled like RowsDBName but in slot 26. Its default is %DBName%[Log].
        /// </summary>
        public string LogDBName
        {
            get;
            set;
        }

        /// <summary>
        /// 入出力用の文字列
        /// </summary>
        public string EncodeString
        {
            get
            {
                // The slot layout must match the setter index for index. Slot 0 is the node, 3 to
                // 14 the connection and data-size settings, 15 the nested query list, 16 to 18 the
                // log settings, 19 the filters, 21 the get-all timeout, 22 to 24 the database
                // selection, 25 and 26 the label templates, and 27 the host type. Slots 1, 2 and
                // 20 are written empty.
                BSTRX tempSTRX = new BSTRX(28);
                tempSTRX[0] = m_NodeID;
                tempSTRX[1] = string.Empty;
                tempSTRX[2] = string.Empty;
                tempSTRX[3] = m_FQDN;
                tempSTRX[4] = m_Port.ToString();
                tempSTRX[5] = m_DBName;
                // bool.ToString yields True or False, which bool.Parse in the setter reads back.
                tempSTRX[6] = m_UseWindowsAuthentication.ToString();
                tempSTRX[7] = m_UserCD;
                tempSTRX[8] = m_Password;
                tempSTRX[9] = m_ConnectionString;
                tempSTRX[10] = m_ConnectionTimeoutSeconds.ToString();
                tempSTRX[11] = m_AutoSizing_DBMaximumSize.ToString();
                tempSTRX[12] = m_DBMaximumSizeBytes.ToString();
                tempSTRX[13] = m_DBSpaceMonitorQueryCD;
                tempSTRX[14] = m_DBSpaceMonitorCommandTimeoutSeconds.ToString();
                // Each query is encoded on its own and stored as one item of an inner BSTRX. Its
                // Plain form fills slot 15, and the setter rebuilds the queries from those items
                // in the same order.
                BSTRX tempINISQLQueryListSTRX = new BSTRX();
                foreach (INISQLQuery tempINISQLQuery in m_INISQLQueryList)
                {
                    tempINISQLQueryListSTRX.ItemList.Add(tempINISQLQuery.EncodeString);
                }
                tempSTRX[15] = tempINISQLQueryListSTRX.Plain;
                tempSTRX[16] = m_WatchTransactionLog.ToString();
                tempSTRX[17] = m_AutoSizing_LogMaximumSize.ToString();
                tempSTRX[18] = m_LogMaximumSizeBytes.ToString();
                // A filter list that CheckMethod.CompareStrings reports as matching the defaults
                // is stored as an empty slot. The setter turns an empty slot back into
                // DefaultFilterDatabases.
                if (!CheckMethod.CompareStrings(m_FilterDatabases, INISQLConnection.DefaultFilterDatabases, true))
                {
                    tempSTRX[19] = new BSTRX(m_FilterDatabases).Plain;
                }
                else
                {
                    tempSTRX[19] = string.Empty;
                }
                tempSTRX[20] = string.Empty;
                tempSTRX[21] = m_GetAllDBCommandTimeoutSeconds.ToString();

                //SelectDB_Enableの判定に使用するDBの設定
                tempSTRX[22] = m_SelectDB_Enable.ToString();
                // The selected databases are stored even while SelectDB_Enable is false, so the
                // selection survives a round trip.
                tempSTRX[23] = (new BSTRX(m_SelectDatabases)).Plain;
                tempSTRX[24] = m_FilterDB_Enable.ToString();

                // An unchanged default is written as empty, so the setter restores the default
                // constant on load.
                if (RowsDBName == c_DefaultRowsDBName)
                {
                    tempSTRX[25] = string.Empty;
                }
                else
                {
                    tempSTRX[25] = RowsDBName;
                }

                if (LogDBName == c_DefaultLogDBName)
                {
                    tempSTRX[26] = string.Empty;
                }
                else
                {
                    tempSTRX[26] = LogDBName;
                }

                // The host type is stored as its integer value, which the setter casts back to
                // SQLHostTypeCode.
                tempSTRX[27] = ((int)m_SQLHostType).ToString();
                return tempSTRX.Plain;
            }
            set
            {
                // Slots are read by fixed index. Slots 0 through 15 are read without a length
                // check, and int.Parse, bool.Parse and long.Parse throw on text they cannot read.
                BSTRX tempSTRX = new BSTRX(value, BSTRX.StringStyle.Plain);
                // [1]は一致させるための情報なので不要
                m_NodeID = tempSTRX[0];
                // [2]は一致させるための情報なので不要
                m_FQDN = tempSTRX[3];
                m_Port = int.Parse(tempSTRX[4]);
                m_DBName = tempSTRX[5];
                m_UseWindowsAuthentication = bool.Parse(tempSTRX[6]);
                m_UserCD = tempSTRX[7];
                m_Password = tempSTRX[8];
                m_ConnectionString = tempSTRX[9];
                // A stored connection string equal to c_DefaultConnectionString_SQLAuth_Ver0102 is
                // swapped for c_DefaultConnectionString_Azure_Ver0103 on load. The next
                // EncodeString then writes the replacement.
                if (m_ConnectionString == INISQLServerWatch.c_DefaultConnectionString_SQLAuth_Ver0102)
                {
                    m_ConnectionString = INISQLServerWatch.c_DefaultConnectionString_Azure_Ver0103;
                }
                m_ConnectionTimeoutSeconds = int.Parse(tempSTRX[10]);
                m_AutoSizing_DBMaximumSize = bool.Parse(tempSTRX[11]);
                m_DBMaximumSizeBytes = long.Parse(tempSTRX[12]);
                // A stored size below 1 switches the data size back to automatic.
                if (m_DBMaximumSizeBytes < 1)
                {
                    m_AutoSizing_DBMaximumSize = true;
                    m_DBMaximumSizeBytes = 0;
                }
                m_DBSpaceMonitorQueryCD = tempSTRX[13];
                m_DBSpaceMonitorCommandTimeoutSeconds = int.Parse(tempSTRX[14]);
                // The list is replaced, not appended to, so setting EncodeString on an existing
                // instance drops its previous queries.
                m_INISQLQueryList = new List<INISQLQuery>();
                BSTRX tempINISQLQueryListSTRX = new BSTRX(tempSTRX[15], BSTRX.StringStyle.Plain);
                foreach (string tempINISQLQueryListEncodeString in tempINISQLQueryListSTRX.Items)
                {
                    // Each inner item goes to the string constructor of INISQLQuery, which runs
                    // that class's own EncodeString setter.
                    m_INISQLQueryList.Add(new INISQLQuery(tempINISQLQueryListEncodeString));
                }
                // Strings with fewer than 17 items have no slot 16, so transaction-log watching is
                // off.
                if (tempSTRX.Items.Length < 17)
                {
                    m_WatchTransactionLog = false;
                }
                else
                {
                    m_WatchTransactionLog = bool.Parse(tempSTRX[16]);
                }
                // Slots 17 and 18 are read together, so both must be present.
                if (tempSTRX.Items.Length < 19)
                {
                    m_AutoSizing_LogMaximumSize = true;
                    m_LogMaximumSizeBytes = 0;
                }
                else
                {
                    m_AutoSizing_LogMaximumSize = bool.Parse(tempSTRX[17]);
                    m_LogMaximumSizeBytes = long.Parse(tempSTRX[18]);
                }
                // A missing slot 19 and an empty slot 19 both load the shared default array.
                if (tempSTRX.Items.Length < 20)
                {
                    m_FilterDatabases = INISQLConnection.DefaultFilterDatabases;
                }
                else if (tempSTRX[19].Length == 0)
                {
                    m_FilterDatabases = INISQLConnection.DefaultFilterDatabases;
                }
                else
                {
                    // A non-empty slot 19 is itself a BSTRX string. Its items replace the defaults
                    // entirely rather than adding to them.
                    m_FilterDatabases = (new BSTRX(tempSTRX[19], BSTRX.StringStyle.Plain)).Items;
                }
                // Slot 21 needs at least 22 items. A value of -1 falls back to the monitor-wide
                // command timeout.
                if (tempSTRX.Items.Length < 22)
                {
                    m_GetAllDBCommandTimeoutSeconds = (-1);
                }
                else
                {
                    m_GetAllDBCommandTimeoutSeconds = int.Parse(tempSTRX[21]);
                }

                //SelectDB_Enableの判定に使用するDBの設定
                if (tempSTRX.Items.Length < 25)
                {
                    // Without slots 22 to 24, the connection selects no databases, has an empty
                    // selection list and applies filters, which matches the host-type constructor.
                    m_SelectDB_Enable = false;
                    m_SelectDatabases = new string[0];
                    m_FilterDB_Enable = true;
                }
                else
                {
                    m_SelectDB_Enable = bool.Parse(tempSTRX[22]);
                    m_SelectDatabases = (new BSTRX(tempSTRX[23], BSTRX.StringStyle.Plain)).Items;
                    m_FilterDB_Enable = bool.Parse(tempSTRX[24]);
                }

                // Without slots 25 and 26, both templates take their defaults. When the slots are
                // present, each null or empty one falls back on its own, so one can be customized
                // while the other stays default.
                if (tempSTRX.Items.Length < 27)
                {
                    RowsDBName = c_DefaultRowsDBName;
                    LogDBName = c_DefaultLogDBName;
                }
                else
                {
                    if (string.IsNullOrEmpty(tempSTRX[25]))
                    {
                        RowsDBName = c_DefaultRowsDBName;
                    }
                    else
                    {
                        RowsDBName = tempSTRX[25];
                    }

                    if (string.IsNullOrEmpty(tempSTRX[26]))
                    {
                        LogDBName = c_DefaultLogDBName;
                    }
                    else
                    {
                        LogDBName = tempSTRX[26];
                    }
                }

                // Without slot 27, the host type is derived from slot 1: the value 102 maps to
                // Azure_SQLServer and any other number to Local_SQLServer. With slot 27, the
                // stored integer is cast directly to SQLHostTypeCode.
                if (tempSTRX.Items.Length < 28)
                {
                    if (int.Parse(tempSTRX[1]) == 102)
                    {
                        m_SQLHostType = SQLHostTypeCode.Azure_SQLServer;
                    }
                    else
                    {
                        m_SQLHostType = SQLHostTypeCode.Local_SQLServer;
                    }
                }
                else
                {
                    m_SQLHostType = (SQLHostTypeCode)int.Parse(tempSTRX[27]);
                }
            }
        }

        /// <summary>
        /// 初期化コンストラクタ
        /// </summary>
        public INISQLConnection(SQLHostTypeCode inSQLHostType)
        {
            // NodeID starts empty, so IsNewObject is true. 1433 is the standard SQL Server port.
            // The -1 timeouts defer to INISQLServerWatch defaults, both size limits start
            // automatic at 0, and the default filters are the shared array.
            m_NodeID = string.Empty;
            m_SQLHostType = inSQLHostType;
            m_FQDN = string.Empty;
            m_Port = 1433;
            m_DBName = string.Empty;
            m_UseWindowsAuthentication = false;
            m_UserCD = string.Empty;
            m_Password = string.Empty;
            m_ConnectionString = string.Empty;
            m_ConnectionTimeoutSeconds = (-1);
            m_AutoSizing_DBMaximumSize = true;
            m_DBMaximumSizeBytes = 0;
            m_DBSpaceMonitorQueryCD = string.Empty;
            m_DBSpaceMonitorCommandTimeoutSeconds = (-1);
            m_WatchTransactionLog = false;
            m_AutoSizing_LogMaximumSize = true;
            m_LogMaximumSizeBytes = 0;
            m_FilterDatabases = DefaultFilterDatabases;
            m_GetAllDBCommandTimeoutSeconds = (-1);
            m_SelectDB_Enable = false;
            m_SelectDatabases = new string[0];
            m_FilterDB_Enable = true;
            RowsDBName = c_DefaultRowsDBName;
            LogDBName = c_DefaultLogDBName;

            m_INISQLQueryList = new List<INISQLQuery>();
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public INISQLConnection(string inEncodeString)
        {
            // The EncodeString setter assigns every persisted field, including a new query list.
            // DoingDBName and DoingQueryName remain null, and DoingDBName then falls back to
            // DBName on its first read.
            EncodeString = inEncodeString;
        }

    }
}
