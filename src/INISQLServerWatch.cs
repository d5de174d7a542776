/*
 * Reads a service's SQL Server watch settings from an INI file into static fields when the class
 * is first touched, lets callers change them through setters that raise per-key dirty flags, and
 * has Save write back only the flagged keys. Connection entries are stored encrypted under
 * DBInformations; Load decodes them into INISQLConnection objects, and UpdateDBInformations
 * encodes the list back so that Save can persist it. The remaining classes derive from
 * SQLRetryBase and each implements DoAccess on a given SqlConnection. Between them they read a
 * database's maximum size or its space, read log space for every database, or run a configured
 * query, and they keep the results in properties or write them to monitor files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Watch;
using lorrevia.com.UCS.Common;
using System.Data.SqlClient;
using System.Threading;
using lorrevia.com.UCS.Monitor;

namespace lorrevia.com.UCS.Watch
{
	/// <summary>
	/// UCSSQLServerWatch.ini
	/// </summary>
	public class INISQLServerWatch
	{
		public const string c_FileName = "UCSSQLServerWatch.ini";
		/// <summary>
		/// One shared INIFile instance, opened by the static constructor and then used by Load,
		/// Refresh and Save.
		/// </summary>
		private static INIFile s_INIFile;
		public static INIFile INIFile { get { return s_INIFile; } }

		/// <summary>
		/// Each setting has the same pattern: the key name, a backing field, and an updated flag.
		/// For the properties down to ConnectionString_SQLAuth, the setter raises the flag only
		/// when the value differs. Save writes a key only if its flag is set, so a value that was
		/// loaded and never changed is not rewritten.
		/// </summary>
		private const string c_DefaultConnectionTimeoutSeconds = "DefaultConnectionTimeoutSeconds";
		private static int s_DefaultConnectionTimeoutSeconds;
		private static bool s_UpdatedDefaultConnectionTimeoutSeconds;
		public static int DefaultConnectionTimeoutSeconds
		{
			get { return s_DefaultConnectionTimeoutSeconds; }
			set
			{
				if (s_DefaultConnectionTimeoutSeconds != value)
				{
					s_DefaultConnectionTimeoutSeconds = value;
					s_UpdatedDefaultConnectionTimeoutSeconds = true;
				}
			}
		}

		private const string c_DefaultCommandTimeoutSeconds = "DefaultCommandTimeoutSeconds";
		private static int s_DefaultCommandTimeoutSeconds;
		private static bool s_UpdatedDefaultCommandTimeoutSeconds;
		public static int DefaultCommandTimeoutSeconds
		{
			get { return s_DefaultCommandTimeoutSeconds; }
			set
			{
				if (s_DefaultCommandTimeoutSeconds != value)
				{
					s_DefaultCommandTimeoutSeconds = value;
					s_UpdatedDefaultCommandTimeoutSeconds = true;
				}
			}
		}

		private const string c_UseINIDownload = "UseINIDownload";
		private static bool s_UseINIDownload;
		private static bool s_UpdatedUseINIDownload;
		public static bool UseINIDownload
		{
			get { return s_UseINIDownload; }
			set
			{
				if (s_UseINIDownload != value)
				{
					s_UseINIDownload = value;
					s_UpdatedUseINIDownload = true;
				}
			}
		}

		private const string c_AllowWindowsAuthentication = "AllowWindowsAuthentication";
		private static bool s_AllowWindowsAuthentication;
		private static bool s_UpdatedAllowWindowsAuthentication;
		public static bool AllowWindowsAuthentication
		{
			get { return s_AllowWindowsAuthentication; }
			set
			{
				if (s_AllowWindowsAuthentication != value)
				{
					s_AllowWindowsAuthentication = value;
					s_UpdatedAllowWindowsAuthentication = true;
				}
			}
		}


		/// <summary>
		/// The two template versions differ only in Application Name. Load falls back to the
		/// Ver0103 form when the key gives no value. Tokens in percent signs such as %FQDN% and
		/// %Timeout% are left in the string as stored.
		/// </summary>
		internal const string c_DefaultConnectionString_Azure_Ver0102 = "Application Name=AppBridge;Server=tcp:%FQDN%,%Port%;Database=%DBName%;User ID=%UserCD%;Password=%Password%;Trusted_Connection=False;Encrypt=True;Connection Timeout=%Timeout%;";
		internal const string c_DefaultConnectionString_Azure_Ver0103 = "Application Name=AppBridgeMonitor;Server=tcp:%FQDN%,%Port%;Database=%DBName%;User ID=%UserCD%;Password=%Password%;Trusted_Connection=False;Encrypt=True;Connection Timeout=%Timeout%;";

		private const string c_ConnectionString_Azure = "ConnectionString_Azure";
		private static string s_ConnectionString_Azure;
		private static bool s_UpdatedConnectionString_Azure;
		public static string ConnectionString_Azure
		{
			get { return s_ConnectionString_Azure; }
			set
			{
				if (s_ConnectionString_Azure != value)
				{
					s_ConnectionString_Azure = value;
					s_UpdatedConnectionString_Azure = true;
				}
			}
		}


		internal const string c_DefaultConnectionString_WindowsAuth_Ver0102 = "Application Name=AppBridge;Server=%FQDN%;Integrated Security=SSPI;Connection Timeout=%Timeout%;";
		internal const string c_DefaultConnectionString_WindowsAuth_Ver0103 = "Application Name=AppBridgeMonitor;Server=%FQDN%;Integrated Security=SSPI;Connection Timeout=%Timeout%;";

		private const string c_ConnectionString_WindowsAuth = "ConnectionString_WindowsAuth";
		private static string s_ConnectionString_WindowsAuth;
		private static bool s_UpdatedConnectionString_WindowsAuth;
		public static string ConnectionString_WindowsAuth
		{
			get { return s_ConnectionString_WindowsAuth; }
			set
			{
				if (s_ConnectionString_WindowsAuth != value)
				{
					s_ConnectionString_WindowsAuth = value;
					s_UpdatedConnectionString_WindowsAuth = true;
				}
			}
		}


		internal const string c_DefaultConnectionString_SQLAuth_Ver0102 = "Application Name=AppBridge;Data Source=%FQDN%;Database=%DBName%;Persist Security Info=false;User ID=%UserCD%;Password=%Password%;Connection Timeout=%Timeout%;";
		internal const string c_DefaultConnectionString_SQLAuth_Ver0103 = "Application Name=AppBridgeMonitor;Data Source=%FQDN%;Database=%DBName%;Persist Security Info=false;User ID=%UserCD%;Password=%Password%;Connection Timeout=%Timeout%;";

		private const string c_ConnectionString_SQLAuth = "ConnectionString_SQLAuth";
		private static string s_ConnectionString_SQLAuth;
		private static bool s_UpdatedConnectionString_SQLAuth;
		public static string ConnectionString_SQLAuth
		{
			get { return s_ConnectionString_SQLAuth; }
			set
			{
				if (s_ConnectionString_SQLAuth != value)
				{
					s_ConnectionString_SQLAuth = value;
					s_UpdatedConnectionString_SQLAuth = true;
				}
			}
		}

		/// <summary>
		/// Holds one encrypted string per SQL connection. Load decodes these strings into
		/// s_INISQLConnectionList.
		/// </summary>
		private const string c_DBInformations = "DBInformations";
		private static string[] s_DBInformations;
		private static bool s_UpdatedDBInformations;
		public static string[] DBInformations
		{
			get { return s_DBInformations; }
			// Unlike the setters above, this one and those below it raise the updated flag even
			// when the same value is assigned, so Save always writes the key after any assignment.
			set
			{
				s_DBInformations = value;
				s_UpdatedDBInformations = true;
			}
		}

		private const string c_IsAlwaysRequiredAzureConnectionRetry = "IsAlwaysRequiredAzureConnectionRetry";
		private static bool s_IsAlwaysRequiredAzureConnectionRetry;
		private static bool s_UpdatedIsAlwaysRequiredAzureConnectionRetry;
		public static bool IsAlwaysRequiredAzureConnectionRetry
		{
			get { return s_IsAlwaysRequiredAzureConnectionRetry; }
			set
			{
				s_IsAlwaysRequiredAzureConnectionRetry = value;
				s_UpdatedIsAlwaysRequiredAzureConnectionRetry = true;
			}
		}

		private const string c_AzureRetryErrorCodes = "AzureRetryErrorCodes";
		private static int[] s_AzureRetryErrorCodes;
		private static bool s_UpdatedAzureRetryErrorCodes;
		public static int[] AzureRetryErrorCodes
		{
			get { return s_AzureRetryErrorCodes; }
			set
			{
				s_AzureRetryErrorCodes = value;
				s_UpdatedAzureRetryErrorCodes = true;
			}
		}

		private const string c_AzureRetryErrorMaximumCount = "AzureRetryErrorMaximumCount";
		private static int s_AzureRetryErrorMaximumCount;
		private static bool s_UpdatedAzureRetryErrorMaximumCount;
		public static int AzureRetryErrorMaximumCount
		{
			get { return s_AzureRetryErrorMaximumCount; }
			set
			{
				s_AzureRetryErrorMaximumCount = value;
				s_UpdatedAzureRetryErrorMaximumCount = true;
			}
		}

		private const string c_AzureRetryConnectionErrorIntervalSeconds = "AzureRetryConnectionErrorIntervalSeconds";
		private static int s_AzureRetryConnectionErrorIntervalSeconds;
		private static bool s_UpdatedAzureRetryConnectionErrorIntervalSeconds;
		public static int AzureRetryConnectionErrorIntervalSeconds
		{
			get { return s_AzureRetryConnectionErrorIntervalSeconds; }
			set
			{
				s_AzureRetryConnectionErrorIntervalSeconds = value;
				s_UpdatedAzureRetryConnectionErrorIntervalSeconds = true;
			}
		}

		private const string c_AzureRetryQueryErrorIntervalSeconds = "AzureRetryQueryErrorIntervalSeconds";
		private static int s_AzureRetryQueryErrorIntervalSeconds;
		private static bool s_UpdatedAzureRetryQueryErrorIntervalSeconds;
		public static int AzureRetryQueryErrorIntervalSeconds
		{
			get { return s_AzureRetryQueryErrorIntervalSeconds; }
			set
			{
				s_AzureRetryQueryErrorIntervalSeconds = value;
				s_UpdatedAzureRetryQueryErrorIntervalSeconds = true;
			}
		}

		/// <summary>
		/// Rebuilt by every Load. Edits to these objects reach the file only after
		/// UpdateDBInformations and then Save are called.
		/// </summary>
		private static List<INISQLConnection> s_INISQLConnectionList;
		public static List<INISQLConnection> INISQLConnectionList { get { return s_INISQLConnectionList; } }

		/// <summary>
		/// DBInformations に更新する。
		/// </summary>
		public static void UpdateDBInformations()
		{
			// The key is the same WebServicePassword that Load uses to decode, so entries written
			// here can be read back by the next Load.
			CryptoP2 tmpCryptoP2 = new CryptoP2(INIAgentENV.WebServicePassword);

			List<string> tmpList = new List<string>();
			foreach (INISQLConnection inINISQLConnection in s_INISQLConnectionList)
			{
				tmpList.Add(tmpCryptoP2.Encode(inINISQLConnection.EncodeString));
			}
			// The assignment goes through the property rather than the field so that the updated
			// flag is raised and Save writes the array.
			DBInformations = tmpList.ToArray();
		}

		/// <summary>
		/// Marks an empty DBInformations for saving but leaves s_INISQLConnectionList unchanged. A
		/// later UpdateDBInformations would therefore rebuild the entries from that list.
		/// </summary>
		public static void Clear()
		{
			DBInformations = new string[] { };
		}

		/// <summary>
		/// Runs once, before the first access to any static member, so settings are available
		/// without an explicit load call. An exception thrown here, for example from int.Parse in
		/// Load, surfaces as a TypeInitializationException on that first access.
		/// </summary>
		static INISQLServerWatch()
		{
			s_INIFile = new INIFile(INISystem.INIFileFolderPath, c_FileName, false);
			Load();
		}

		/// <summary>
		/// Assigns the backing fields directly instead of using the setters, so loading never
		/// raises an updated flag and never clears one that is already set.
		/// </summary>
		private static void Load()
		{
			// The defaults passed in are false for both switches and 30 seconds for both timeouts.
			s_UseINIDownload = s_INIFile[c_UseINIDownload].GetBoolSingleValue(false);
			s_AllowWindowsAuthentication = s_INIFile[c_AllowWindowsAuthentication].GetBoolSingleValue(false);

			s_DefaultConnectionTimeoutSeconds = s_INIFile[c_DefaultConnectionTimeoutSeconds].GetIntSingleValue(30);
			s_DefaultCommandTimeoutSeconds = s_INIFile[c_DefaultCommandTimeoutSeconds].GetIntSingleValue(30);

			s_ConnectionString_Azure = s_INIFile[c_ConnectionString_Azure].GetStringSingleValue(c_DefaultConnectionString_Azure_Ver0103);
			s_ConnectionString_WindowsAuth = s_INIFile[c_ConnectionString_WindowsAuth].GetStringSingleValue(c_DefaultConnectionString_WindowsAuth_Ver0103);
			s_ConnectionString_SQLAuth = s_INIFile[c_ConnectionString_SQLAuth].GetStringSingleValue(c_DefaultConnectionString_SQLAuth_Ver0103);

			// Takes the key's whole Params array as is, with one encrypted connection per element.
			s_DBInformations = s_INIFile[c_DBInformations].Params;

			s_IsAlwaysRequiredAzureConnectionRetry = s_INIFile[c_IsAlwaysRequiredAzureConnectionRetry].GetBoolSingleValue(true);

			// The comma-separated literal is passed as the default value. Each item is converted
			// with int.Parse, so a non-numeric item in the file throws FormatException and stops
			// Load before the connection list is built.
			CSV tmpCSV = new CSV(s_INIFile[c_AzureRetryErrorCodes].GetStringSingleValue("40197,40501,40544,40549,40550,40551,40552,40553,40613,20,64,233,10053,10054,10060"));
			s_AzureRetryErrorCodes = new int[tmpCSV.Items.Length];
			for (int i = 0; i < tmpCSV.Items.Length; i++)
			{
				s_AzureRetryErrorCodes[i] = int.Parse(tmpCSV.Items[i]);
			}

			// Defaults are a maximum of 5 retries, a 5-second interval after a connection error,
			// and a 10-second interval after a query error.
			s_AzureRetryErrorMaximumCount = s_INIFile[c_AzureRetryErrorMaximumCount].GetIntSingleValue(5);
			s_AzureRetryConnectionErrorIntervalSeconds = s_INIFile[c_AzureRetryConnectionErrorIntervalSeconds].GetIntSingleValue(5);
			s_AzureRetryQueryErrorIntervalSeconds = s_INIFile[c_AzureRetryQueryErrorIntervalSeconds].GetIntSingleValue(10);

			// A new list is created here, so after Refresh the old INISQLConnection objects are no
			// longer held by this class.
			s_INISQLConnectionList = new List<INISQLConnection>();

			CryptoP2 tmpCryptoP2 = new CryptoP2(INIAgentENV.WebServicePassword);
			foreach (string str in s_DBInformations)
			{
				// Each stored string is decrypted and then parsed by the INISQLConnection
				// constructor, and entries keep their file order.
				s_INISQLConnectionList.Add(new INISQLConnection(tmpCryptoP2.Decode(str)));
			}
		}

		/// <summary>
		/// Reloads every setting only when s_INIFile.Refresh() returns true. Otherwise the values
		/// currently held in memory are kept.
		/// </summary>
		public static void Refresh()
		{
			if (s_INIFile.Refresh())
			{
				Load();
			}
		}

		/// <summary>
		/// Copies the flagged values into s_INIFile, saves the file, and then clears every updated
		/// flag. If a write throws, the clearing steps are skipped and the flags stay set for the
		/// next Save.
		/// </summary>
		public static void Save()
		{
			if (s_UpdatedUseINIDownload)
			{
				s_INIFile[c_UseINIDownload].SetBoolSingleValue(s_UseINIDownload);
			}
			if (s_UpdatedAllowWindowsAuthentication)
			{
				s_INIFile[c_AllowWindowsAuthentication].SetBoolSingleValue(s_AllowWindowsAuthentication);
			}

			if (s_UpdatedDefaultConnectionTimeoutSeconds)
			{
				s_INIFile[c_DefaultConnectionTimeoutSeconds].SetIntSingleValue(s_DefaultConnectionTimeoutSeconds);
			}
			if (s_UpdatedDefaultCommandTimeoutSeconds)
			{
				s_INIFile[c_DefaultCommandTimeoutSeconds].SetIntSingleValue(s_DefaultCommandTimeoutSeconds);
			}

			if (s_UpdatedConnectionString_Azure)
			{
				s_INIFile[c_ConnectionString_Azure].SetStringSingleValue(s_ConnectionString_Azure);
			}
			if (s_UpdatedConnectionString_WindowsAuth)
			{
				s_INIFile[c_ConnectionString_WindowsAuth].SetStringSingleValue(s_ConnectionString_WindowsAuth);
			}
			if (s_UpdatedConnectionString_SQLAuth)
			{
				s_INIFile[c_ConnectionString_SQLAuth].SetStringSingleValue(s_ConnectionString_SQLAuth);
			}
			if (s_UpdatedIsAlwaysRequiredAzureConnectionRetry)
			{
				s_INIFile[c_IsAlwaysRequiredAzureConnectionRetry].SetBoolSingleValue(s_IsAlwaysRequiredAzureConnectionRetry);
			}

			if (s_UpdatedAzureRetryErrorCodes)
			{
				// Turns the int array back into text. For example, {40197, 40501} becomes the
				// items "40197" and "40501", and tmpCSV.Plain gives the comma-separated string
				// that Load can parse again.
				CSV tmpCSV = new CSV(s_AzureRetryErrorCodes.Length);
				for (int i = 0; i < s_AzureRetryErrorCodes.Length; i++)
				{
					tmpCSV[i] = s_AzureRetryErrorCodes[i].ToString();
				}
				s_INIFile[c_AzureRetryErrorCodes].SetStringSingleValue(tmpCSV.Plain);
			}
			if (s_UpdatedAzureRetryErrorMaximumCount)
			{
				s_INIFile[c_AzureRetryErrorMaximumCount].SetIntSingleValue(s_AzureRetryErrorMaximumCount);
			}
			if (s_UpdatedAzureRetryConnectionErrorIntervalSeconds)
			{
				s_INIFile[c_AzureRetryConnectionErrorIntervalSeconds].SetIntSingleValue(s_AzureRetryConnectionErrorIntervalSeconds);
			}
			if (s_UpdatedAzureRetryQueryErrorIntervalSeconds)
			{
				s_INIFile[c_AzureRetryQueryErrorIntervalSeconds].SetIntSingleValue(s_AzureRetryQueryErrorIntervalSeconds);
			}

			//保存（最後にしないといけない）
			if (s_UpdatedDBInformations)
			{
				s_INIFile[c_DBInformations].Params = s_DBInformations;
			}

			// The file is written with UCSEnvironments.SystemCD. The flags are reset only after
			// this call returns.
			s_INIFile.Save(UCSEnvironments.SystemCD);

			s_UpdatedUseINIDownload = false;
			s_UpdatedAllowWindowsAuthentication = false;

			s_UpdatedDefaultConnectionTimeoutSeconds = false;
			s_UpdatedDefaultCommandTimeoutSeconds = false;

			s_UpdatedConnectionString_Azure = false;
			s_UpdatedConnectionString_WindowsAuth = false;
			s_UpdatedConnectionString_SQLAuth = false;
			s_UpdatedDBInformations = false;

			s_UpdatedIsAlwaysRequiredAzureConnectionRetry = false;
			s_UpdatedAzureRetryErrorCodes = false;
			s_UpdatedAzureRetryErrorMaximumCount = false;
			s_UpdatedAzureRetryConnectionErrorIntervalSeconds = false;
			s_UpdatedAzureRetryQueryErrorIntervalSeconds = false;
		}
	}

	public class SQLAzure_DBSize : SQLRetryBase
	{
		/// <summary>
		/// Stays 0 until DoAccess has run.
		/// </summary>
		private long m_MaximumDBSize;
		public long MaximumDBSize { get { return m_MaximumDBSize; } }

		public SQLAzure_DBSize(WTCSQLServer inWTCSQLServer, INISQLConnection inINISQLConnection)
			: base(inWTCSQLServer, inINISQLConnection)
		{
		}

		public override void DoAccess(SqlConnection inSqlConnection)
		{
			// With auto-sizing on, the maximum size is read from the server for DoingDBName and
			// the edition output is ignored. With it off, the configured DBMaximumSizeBytes is
			// used without querying the server.
			if (this.INISQLConnection.AutoSizing_DBMaximumSize)
			{
				string edition;
				SQLCommon.GetAzureMaximumSize(inSqlConnection, this.INISQLConnection.DBSpaceMonitorCommandTimeoutSeconds, this.INISQLConnection.DoingDBName, out edition, out m_MaximumDBSize);
			}
			else
			{
				m_MaximumDBSize = this.INISQLConnection.DBMaximumSizeBytes;
			}
		}

	}

	public class SQLAzure_DBSpace : SQLRetryBase
	{
		/// <summary>
		/// A value of -1 passed to the constructor means "take the allocated size from the query".
		/// Any other value is kept and the queried allocation is not used.
		/// </summary>
		private long m_AllocatedDBSize;
		public long AllocatedDBSize { get { return m_AllocatedDBSize; } }
		
		private long m_MaximumDBSize;
		public long MaximumDBSize { get { return m_MaximumDBSize; } }

		public SQLAzure_DBSpace(WTCSQLServer inWTCSQLServer, INISQLConnection inINISQLConnection, long inAllocatedDBSize, long inMaximumDBSize)
			: base(inWTCSQLServer, inINISQLConnection)
		{
			m_AllocatedDBSize = inAllocatedDBSize;
			m_MaximumDBSize = inMaximumDBSize;
		}

		public override void DoAccess(SqlConnection inSqlConnection)
		{
			long allocateSizeBytes;
			long usedSizeBytes;
			string queryString;
			int resultCount;
			long accessMilliSeconds;
			// One call returns both the space figures and the query text, row count and elapsed
			// time, so the two monitor records below come from the same run.
			SQLCommon.GetDBSpace(inSqlConnection, this.INISQLConnection.DBSpaceMonitorCommandTimeoutSeconds, out allocateSizeBytes, out usedSizeBytes, out queryString, out resultCount, out accessMilliSeconds);
			
			// Example: if the object is built with -1 and the query reports 1073741824 allocated
			// bytes, then 1073741824 is stored and also kept for later calls on this instance.
			if (m_AllocatedDBSize == -1)
			{
				m_AllocatedDBSize = allocateSizeBytes;
			}
			// Two monitor files are written: one with the maximum, allocated and used sizes, and
			// one with the timing of the space query under DBSpaceMonitorQueryCD.
			new MNTDBSpace(WatcherTypeCode.SQLServer, this.INISQLConnection.NodeID, this.INISQLConnection.DoingDBName, m_MaximumDBSize, m_AllocatedDBSize, usedSizeBytes).SaveUCSMonitorFile();
			new MNTDBQuery(WatcherTypeCode.SQLServer, this.INISQLConnection.NodeID, this.INISQLConnection.DoingDBName, this.INISQLConnection.DBSpaceMonitorQueryCD, queryString, resultCount, accessMilliSeconds, string.Empty).SaveUCSMonitorFile();
		}
	}

	public class SQLLogSpace : SQLRetryBase
	{
		/// <summary>
		/// Null before the first DoAccess and while DoAccess is running. It holds one entry per row
		/// returned by DBCC SQLPERF(LOGSPACE).
		/// </summary>
		public SQLLogSpace_Member[] SQLLogSpace_Members { get; private set; }

		/// <summary>
		/// Looks up a database by name, ignoring case, and returns the first match. It returns null
		/// when no data has been read yet or when no row has that name.
		/// </summary>
		public SQLLogSpace_Member GetSQLLogSpace_Member(string inDBName)
		{
			if (this.SQLLogSpace_Members == null)
			{
				return null;
			}

			foreach (SQLLogSpace_Member member in this.SQLLogSpace_Members)
			{
				if (string.Compare(inDBName, member.DBName, true) == 0)
				{
					return member;
				}
			}
			return null;
		}

		public SQLLogSpace(WTCSQLServer inWTCSQLServer, INISQLConnection inINISQLConnection)
			: base(inWTCSQLServer, inINISQLConnection)
		{
		}

		/// <summary>
		/// Connects through the master connection string instead of the database's own, because
		/// DBCC SQLPERF(LOGSPACE) reports the log of every database on the server.
		/// </summary>
		protected override string GetConnectionString()
		{
			return this.INISQLConnection.EditedConnectionString4Master;
		}

		public override void DoAccess(SqlConnection inSqlConnection)
		{
			SqlCommand tmpSqlCommand = new SqlCommand("DBCC SQLPERF(LOGSPACE)", inSqlConnection);
			tmpSqlCommand.CommandTimeout = this.INISQLConnection.GetAllDBCommandTimeoutSeconds;

			// Clearing first means that a read which throws part way leaves null rather than the
			// results from the previous run.
			this.SQLLogSpace_Members = null;

			List<SQLLogSpace_Member> tmpList = new List<SQLLogSpace_Member>();

			using (SqlDataReader dr = tmpSqlCommand.ExecuteReader())
			{
				while (dr.Read())
				{
					SQLLogSpace_Member tmpMember = new SQLLogSpace_Member();
					// Column 0 is the database name, column 1 the log size in MB, and column 2 the
					// percentage of the log in use.
					tmpMember.DBName = dr[0].ToString().Trim();

					double tmpDouble;
					// The value is parsed from its string form with the current culture. A value
					// that cannot be parsed throws UserException, which abandons the whole result
					// set.
					if (!double.TryParse(dr[1].ToString(), out tmpDouble))
					{
						throw new UserException("Value Error -- DBCC LogSpace : Log Space(MB) : " + dr[1].ToString());
					}
					tmpMember.LogSizeMB = tmpDouble;
					
					if (!double.TryParse(dr[2].ToString(), out tmpDouble))
					{
						throw new UserException("Value Error -- DBCC LogSpace : Log Space Used(%) : " + dr[2].ToString());
					}
					tmpMember.LogUsedPercent = tmpDouble;
					tmpList.Add(tmpMember);
				}
			}
			// Published only after every row has been read, so readers never see a partial array.
			this.SQLLogSpace_Members = tmpList.ToArray();

		}


	}

	/// <summary>
	/// Holds one row of the log-space result, as filled by SQLLogSpace.DoAccess.
	/// </summary>
	public class SQLLogSpace_Member
	{
		public string DBName { get; set; }
		public double LogSizeMB { get; set; }
		public double LogUsedPercent { get; set; }

	}

	public class SQLQuery : SQLRetryBase
	{
		/// <summary>
		/// Supplies the command timeout, the query text used for execution, and the QueryCD and
		/// QueryString used for the monitor record.
		/// </summary>
		private INISQLQuery m_INISQLQuery;
		public INISQLQuery INISQLQuery { get { return m_INISQLQuery; } }


		public SQLQuery(WTCSQLServer inWTCSQLServer, INISQLConnection inINISQLConnection, INISQLQuery inINISQLQuery)
			: base(inWTCSQLServer, inINISQLConnection)
		{
			m_INISQLQuery = inINISQLQuery;
		}

		/// <summary>
		/// Runs m_INISQLQuery.Querys on the given connection with that query's own timeout. If the
		/// query throws, no monitor file is written.
		/// </summary>
		public override void DoAccess(SqlConnection inSqlConnection)
		{
			int resultCount;
			long accessMilliSeconds;
			// The result count and access time from the run are passed on to the monitor file
			// with the query code and text.
			SQLCommon.Query(inSqlConnection, m_INISQLQuery.CommandTimeoutSeconds, m_INISQLQuery.Querys, out resultCount, out accessMilliSeconds);

			//UCSMonitor
			new MNTDBQuery(WatcherTypeCode.SQLServer, this.INISQLConnection.NodeID, this.INISQLConnection.DoingDBName, m_INISQLQuery.QueryCD, m_INISQLQuery.QueryString, resultCount, accessMilliSeconds, string.Empty).SaveUCSMonitorFile();
		}
	}
}
