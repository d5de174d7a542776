// Stand-in for SQL Server, which can't be had here: listens on 127.0.0.1, speaks as much of
// TDS 7.4 as System.Data.SqlClient needs (prelogin without encryption, login with SQL
// authentication, SQL batches, RPC sp_executesql) and hands each statement to SQLite, one
// database file a database in the data folder. See README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SQLServerStandIn {

    /// <summary>
    /// The server: one thread a client connection, each with its own SQLite connection.
    /// </summary>
    public class TdsServer : IDisposable {
        private TcpListener m_Listener;
        private List<TcpClient> m_Clients = new List<TcpClient>();

        public string DataFolder { get; private set; }
        public string UserCD { get; private set; }
        public string Password { get; private set; }

        /// <summary>
        /// The port listened on; port 0 in the constructor takes a free one.
        /// </summary>
        public int Port {
            get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; }
        }

        public TdsServer(string inDataFolder, int inPort, string inUserCD, string inPassword) {
            DataFolder = inDataFolder;
            UserCD = inUserCD;
            Password = inPassword;
            Directory.CreateDirectory(inDataFolder);
            // This binds to loopback only, so only clients on this machine can connect, while SQL
            // Server can take TCP connections from other hosts.
            m_Listener = new TcpListener(IPAddress.Loopback, inPort);
            m_Listener.Start();
            new Thread(doAccept) { IsBackground = true }.Start();
        }

        private void doAccept() {
            while (true) {
                TcpClient tempClient;
                try {
                    tempClient = m_Listener.AcceptTcpClient();
                } catch (Exception) {
                    return;
                }
                lock (m_Clients) {
                    m_Clients.Add(tempClient);
                }
                new Thread(() => {
                    new TdsSession(this, tempClient).Run();
                    lock (m_Clients) {
                        m_Clients.Remove(tempClient);
                    }
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// The names of the databases: master and one a database file in the data folder.
        /// </summary>
        public List<string> GetDBNames() {
            List<string> tempList = new List<string> { "master" };
            foreach (string tempPath in Directory.GetFiles(DataFolder, "*.db")) {
                string tempName = Path.GetFileNameWithoutExtension(tempPath);
                if (string.Compare(tempName, "master", true) != 0) {
                    tempList.Add(tempName);
                }
            }
            return tempList;
        }

        public string GetDBFilePath(string inDBName) {
            return Path.Combine(DataFolder, inDBName + ".db");
        }

        /// <summary>
        /// Stops listening and drops every client connection.
        /// </summary>
        public void Dispose() {
            m_Listener.Stop();
            lock (m_Clients) {
                foreach (TcpClient tempClient in m_Clients) {
                    tempClient.Close();
                }
                m_Clients.Clear();
            }
        }
    }

    /// <summary>
    /// One client connection: reads TDS messages and answers them.
    /// </summary>
    internal class TdsSession {
        private const byte c_PacketSQLBatch = 0x01;
        private const byte c_PacketRPC = 0x03;
        private const byte c_PacketReply = 0x04;
        private const byte c_PacketAttention = 0x06;
        private const byte c_PacketLogin7 = 0x10;
        private const byte c_PacketPrelogin = 0x12;
        private const int c_PacketSize = 4096;
        private const ushort c_DoneMore = 0x01;
        private const ushort c_DoneError = 0x02;
        private const ushort c_DoneCount = 0x10;
        private const ushort c_DoneAttention = 0x20;
        private const ushort c_ProcIDExecuteSQL = 10;
        private const ushort c_NVarCharMaxBytes = 8000;
        private const string c_SessionIDParameter = "@SessionID__";
        // Latin1_General_CI_AS, sent with every text column.
        private static readonly byte[] s_Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static readonly Regex s_Throw = new Regex(@"^\s*THROW\s+(\d+)\s*,\s*N?'((?:[^']|'')*)'\s*,\s*(\d+)\s*;?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex s_LogSpace = new Regex(@"DBCC\s+SQLPERF\s*\(\s*LOGSPACE\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex s_Property = new Regex(@"DATABASEPROPERTYEX\s*\(\s*([^,()]+?)\s*,\s*'(\w+)'\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex s_ContextInfo = new Regex(@"CONVERT\s*\(\s*NVARCHAR\s*\(\s*36\s*\)\s*,\s*CONTEXT_INFO\s*\(\s*\)\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex s_SysView = new Regex(@"\bsys\.(\w+)", RegexOptions.IgnoreCase);

        private TdsServer m_Server;
        private TcpClient m_Client;
        private Stream m_Stream;
        private SqliteConnection m_Connection;
        private string m_SessionID = Guid.NewGuid().ToString();
        private byte m_PacketID;

        public TdsSession(TdsServer inServer, TcpClient inClient) {
            m_Server = inServer;
            m_Client = inClient;
            m_Stream = inClient.GetStream();
        }

        public void Run() {
            try {
                byte tempType;
                byte[] tempMessage;
                while (doReadMessage(out tempType, out tempMessage)) {
                    MemoryStream tempReply = new MemoryStream();
                    BinaryWriter tempWriter = new BinaryWriter(tempReply, Encoding.Unicode);
                    bool tempClose = false;
                    switch (tempType) {
                        case c_PacketPrelogin:
                            doPrelogin(tempWriter);
                            break;
                        case c_PacketLogin7:
                            tempClose = !doLogin(tempMessage, tempWriter);
                            break;
                        case c_PacketSQLBatch:
                            int tempHeaders = BitConverter.ToInt32(tempMessage, 0);
                            doExecute(Encoding.Unicode.GetString(tempMessage, tempHeaders, tempMessage.Length - tempHeaders), new List<SqliteParameter>(), tempWriter);
                            break;
                        case c_PacketRPC:
                            doRPC(tempMessage, tempWriter);
                            break;
                        case c_PacketAttention:
                            // An attention is read only after the previous reply has been sent in
                            // full, so it cancels nothing here, while SQL Server stops the running
                            // request.
                            doDone(tempWriter, c_DoneAttention, 0);
                            break;
                        default:
                            return;
                    }
                    doWriteMessage(tempReply.ToArray());
                    if (tempClose) {
                        return;
                    }
                }
            } catch (IOException) {
            } catch (ObjectDisposedException) {
            } finally {
                m_Connection?.Dispose();
                m_Client.Close();
            }
        }

        private bool doReadMessage(out byte outType, out byte[] outMessage) {
            outType = 0;
            outMessage = null;
            MemoryStream tempMessage = new MemoryStream();
            byte[] tempHeader = new byte[8];
            do {
                if (!doReadFully(tempHeader)) {
                    return false;
                }
                outType = tempHeader[0];
                byte[] tempData = new byte[((tempHeader[2] << 8) | tempHeader[3]) - 8];
                if (!doReadFully(tempData)) {
                    return false;
                }
                tempMessage.Write(tempData, 0, tempData.Length);
            } while ((tempHeader[1] & 0x01) == 0);
            outMessage = tempMessage.ToArray();
            return true;
        }

        private bool doReadFully(byte[] inBuffer) {
            int tempRead = 0;
            while (tempRead < inBuffer.Length) {
                int tempCount = m_Stream.Read(inBuffer, tempRead, inBuffer.Length - tempRead);
                if (tempCount == 0) {
                    return false;
                }
                tempRead += tempCount;
            }
            return true;
        }

        private void doWriteMessage(byte[] inMessage) {
            int tempOffset = 0;
            do {
                int tempLength = Math.Min(c_PacketSize - 8, inMessage.Length - tempOffset);
                bool tempLast = tempOffset + tempLength == inMessage.Length;
                byte[] tempPacket = new byte[tempLength + 8];
                tempPacket[0] = c_PacketReply;
                tempPacket[1] = (byte)(tempLast ? 0x01 : 0x00);
                tempPacket[2] = (byte)(tempPacket.Length >> 8);
                tempPacket[3] = (byte)tempPacket.Length;
                tempPacket[6] = ++m_PacketID;
                Array.Copy(inMessage, tempOffset, tempPacket, 8, tempLength);
                m_Stream.Write(tempPacket, 0, tempPacket.Length);
                tempOffset += tempLength;
            } while (tempOffset < inMessage.Length);
            m_Stream.Flush();
        }

        /// <summary>
        /// Answers the version, encryption 'not supported', no instance check and no MARS.
        /// </summary>
        private void doPrelogin(BinaryWriter inWriter) {
            // Encryption is answered as not supported, so a client that demands encryption can't
            // connect, while SQL Server can negotiate TLS at this step.
            byte[][] tempOptions = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
            int tempOffset = tempOptions.Length * 5 + 1;
            for (int i = 0; i < tempOptions.Length; i++) {
                inWriter.Write((byte)i);
                inWriter.Write((byte)(tempOffset >> 8));
                inWriter.Write((byte)tempOffset);
                inWriter.Write((byte)0);
                inWriter.Write((byte)tempOptions[i].Length);
                tempOffset += tempOptions[i].Length;
            }
            inWriter.Write((byte)0xFF);
            foreach (byte[] tempOption in tempOptions) {
                inWriter.Write(tempOption);
            }
        }

        /// <summary>
        /// Checks the user and password and opens the database; false when the login failed.
        /// </summary>
        private bool doLogin(byte[] inMessage, BinaryWriter inWriter) {
            string tempUserCD = doReadLoginText(inMessage, 40);
            byte[] tempPasswordBytes = new byte[BitConverter.ToUInt16(inMessage, 46) * 2];
            Array.Copy(inMessage, BitConverter.ToUInt16(inMessage, 44), tempPasswordBytes, 0, tempPasswordBytes.Length);
            for (int i = 0; i < tempPasswordBytes.Length; i++) {
                int tempByte = tempPasswordBytes[i] ^ 0xA5;
                tempPasswordBytes[i] = (byte)(((tempByte << 4) | (tempByte >> 4)) & 0xFF);
            }
            string tempDBName = doReadLoginText(inMessage, 68);
            // An empty database name opens master here, while SQL Server opens the login's default
            // database.
            if (tempDBName.Length == 0) {
                tempDBName = "master";
            }

            // Only the one user and password given at start are accepted, and there is no Windows
            // authentication, unlike SQL Server with its many logins.
            if (tempUserCD != m_Server.UserCD || Encoding.Unicode.GetString(tempPasswordBytes) != m_Server.Password) {
                doError(inWriter, 18456, 1, 14, "Login failed for user '" + tempUserCD + "'.");
                return false;
            }
            string tempPath = m_Server.GetDBFilePath(tempDBName);
            bool tempIsMaster = string.Compare(tempDBName, "master", true) == 0;
            if (!tempIsMaster && !File.Exists(tempPath)) {
                doError(inWriter, 4060, 1, 11, "Cannot open database \"" + tempDBName + "\" requested by the login. The login failed.");
                return false;
            }
            m_Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = tempPath, Mode = tempIsMaster ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
            m_Connection.Open();

            doEnvChange(inWriter, 1, w => { doBVarChar(w, tempDBName); doBVarChar(w, "master"); });
            doEnvChange(inWriter, 7, w => { w.Write((byte)s_Collation.Length); w.Write(s_Collation); w.Write((byte)0); });
            doEnvChange(inWriter, 4, w => { doBVarChar(w, c_PacketSize.ToString()); doBVarChar(w, c_PacketSize.ToString()); });
            doToken(inWriter, 0xAD, w => {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                doBVarChar(w, "SQL Server stand-in");
                w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            doDone(inWriter, 0, 0);
            return true;
        }

        private static string doReadLoginText(byte[] inMessage, int inPosition) {
            return Encoding.Unicode.GetString(inMessage, BitConverter.ToUInt16(inMessage, inPosition), BitConverter.ToUInt16(inMessage, inPosition + 2) * 2);
        }

        /// <summary>
        /// Runs sp_executesql: the statement, its declarations (not needed by SQLite) and the
        /// named values.
        /// </summary>
        private void doRPC(byte[] inMessage, BinaryWriter inWriter) {
            BinaryReader tempReader = new BinaryReader(new MemoryStream(inMessage), Encoding.Unicode);
            tempReader.BaseStream.Position = tempReader.ReadInt32();
            ushort tempNameLength = tempReader.ReadUInt16();
            // Only sp_executesql, sent by its procedure ID, is run; any other call gets error
            // 2812, while SQL Server runs any stored procedure by name or ID.
            if (tempNameLength != 0xFFFF || tempReader.ReadUInt16() != c_ProcIDExecuteSQL) {
                doError(inWriter, 2812, 62, 16, "Only sp_executesql is supported.");
                return;
            }
            tempReader.ReadUInt16();
            List<SqliteParameter> tempParameters = new List<SqliteParameter>();
            while (tempReader.BaseStream.Position < inMessage.Length) {
                string tempName = new string(tempReader.ReadChars(tempReader.ReadByte()));
                tempReader.ReadByte();
                tempParameters.Add(new SqliteParameter(tempName, doReadValue(tempReader) ?? (object)DBNull.Value));
            }
            doExecute((string)tempParameters[0].Value, tempParameters.GetRange(2, tempParameters.Count - 2), inWriter);
        }

        /// <summary>
        /// Reads one parameter value: Unicode text, or an integer.
        /// </summary>
        private static object doReadValue(BinaryReader inReader) {
            byte tempType = inReader.ReadByte();
            if (tempType == 0x26) {
                inReader.ReadByte();
                int tempLength = inReader.ReadByte();
                return tempLength == 0 ? null : tempLength == 8 ? inReader.ReadInt64() : tempLength == 4 ? inReader.ReadInt32() : tempLength == 2 ? (object)inReader.ReadInt16() : inReader.ReadByte();
            }
            // Only integer and Unicode text parameters are read here, and any other type code
            // throws NotSupportedException, while SQL Server accepts every parameter type.
            if (tempType != 0xE7 && tempType != 0xEF) {
                throw new NotSupportedException("Parameter type 0x" + tempType.ToString("X2") + " is not supported.");
            }
            ushort tempMaxLength = inReader.ReadUInt16();
            inReader.ReadBytes(5);
            if (tempMaxLength != 0xFFFF) {
                ushort tempLength = inReader.ReadUInt16();
                return tempLength == 0xFFFF ? null : Encoding.Unicode.GetString(inReader.ReadBytes(tempLength));
            }
            if (inReader.ReadUInt64() == ulong.MaxValue) {
                return null;
            }
            MemoryStream tempText = new MemoryStream();
            for (int tempChunk = inReader.ReadInt32(); tempChunk != 0; tempChunk = inReader.ReadInt32()) {
                tempText.Write(inReader.ReadBytes(tempChunk));
            }
            return Encoding.Unicode.GetString(tempText.ToArray());
        }

        /// <summary>
        /// Runs a batch on SQLite and writes its result sets, every column as nvarchar text.
        /// </summary>
        private void doExecute(string inSQL, List<SqliteParameter> inParameters, BinaryWriter inWriter) {
            // THROW is recognized only when it is the whole batch; it then gives an error of class
            // 16 with the batch's number, state and text, while SQL Server runs THROW anywhere in
            // a batch.
            Match tempThrow = s_Throw.Match(inSQL);
            if (tempThrow.Success) {
                doError(inWriter, int.Parse(tempThrow.Groups[1].Value), byte.Parse(tempThrow.Groups[3].Value), 16, tempThrow.Groups[2].Value.Replace("''", "'"));
                return;
            }
            // DBCC SQLPERF(LOGSPACE), DATABASEPROPERTYEX and sys views are rewritten to read the
            // tables sqlperf_logspace, database_properties and sys_<name> in the SQLite file, so
            // they give whatever those tables hold rather than figures the server computes, as SQL
            // Server does.
            string tempSQL = s_LogSpace.Replace(inSQL, "SELECT database_name AS [Database Name], log_size_mb AS [Log Size (MB)], log_space_used_percent AS [Log Space Used (%)], status AS [Status] FROM sqlperf_logspace");
            tempSQL = s_Property.Replace(tempSQL, "(SELECT value FROM database_properties WHERE name = $1 AND property = '$2')");
            // CONTEXT_INFO() read as nvarchar(36) becomes this session's random GUID here, not the
            // value set by SET CONTEXT_INFO as in SQL Server.
            tempSQL = s_ContextInfo.Replace(tempSQL, c_SessionIDParameter);
            tempSQL = s_SysView.Replace(tempSQL, "sys_$1");
            try {
                // sys.databases is rebuilt from the .db files in the data folder, as a temp table
                // of this connection, before each statement that names it, while SQL Server keeps
                // its own catalog.
                if (tempSQL.IndexOf("sys_databases", StringComparison.OrdinalIgnoreCase) >= 0) {
                    doFillDatabases();
                }
                using (SqliteCommand tempCommand = m_Connection.CreateCommand()) {
                    tempCommand.CommandText = tempSQL;
                    tempCommand.Parameters.AddRange(inParameters);
                    if (tempSQL.Contains(c_SessionIDParameter)) {
                        tempCommand.Parameters.AddWithValue(c_SessionIDParameter, m_SessionID);
                    }
                    using (SqliteDataReader tempDataReader = tempCommand.ExecuteReader()) {
                        do {
                            if (tempDataReader.FieldCount > 0) {
                                doResultSet(tempDataReader, inWriter);
                            }
                        } while (tempDataReader.NextResult());
                        doDone(inWriter, tempDataReader.RecordsAffected >= 0 ? c_DoneCount : (ushort)0, Math.Max(tempDataReader.RecordsAffected, 0));
                    }
                }
            } catch (SqliteException e) {
                // Only SQLite's "no such table" maps to 208, SQL Server's number for an invalid
                // object name; every other SQLite error is sent as 50000 with SQLite's own
                // message.
                doError(inWriter, e.Message.Contains("no such table") ? 208 : 50000, 1, 16, e.Message);
            }
        }

        private void doFillDatabases() {
            using (SqliteCommand tempCommand = m_Connection.CreateCommand()) {
                tempCommand.CommandText = "CREATE TEMP TABLE IF NOT EXISTS sys_databases (name TEXT); DELETE FROM temp.sys_databases;";
                tempCommand.ExecuteNonQuery();
                tempCommand.CommandText = "INSERT INTO temp.sys_databases (name) VALUES (@name)";
                SqliteParameter tempName = tempCommand.Parameters.Add("@name", SqliteType.Text);
                foreach (string tempDBName in m_Server.GetDBNames()) {
                    tempName.Value = tempDBName;
                    tempCommand.ExecuteNonQuery();
                }
            }
        }

        private void doResultSet(SqliteDataReader inDataReader, BinaryWriter inWriter) {
            inWriter.Write((byte)0x81);
            inWriter.Write((ushort)inDataReader.FieldCount);
            for (int i = 0; i < inDataReader.FieldCount; i++) {
                inWriter.Write((uint)0);
                inWriter.Write((ushort)0x0001);
                // Every column is declared as nvarchar(4000), and each value is sent as
                // invariant-culture text cut at 8000 bytes, so clients get strings where SQL
                // Server would send ints, dates and other real types.
                inWriter.Write((byte)0xE7);
                inWriter.Write(c_NVarCharMaxBytes);
                inWriter.Write(s_Collation);
                doBVarChar(inWriter, inDataReader.GetName(i));
            }
            long tempCount = 0;
            while (inDataReader.Read()) {
                tempCount++;
                inWriter.Write((byte)0xD1);
                for (int i = 0; i < inDataReader.FieldCount; i++) {
                    if (inDataReader.IsDBNull(i)) {
                        inWriter.Write((ushort)0xFFFF);
                        continue;
                    }
                    byte[] tempBytes = Encoding.Unicode.GetBytes(Convert.ToString(inDataReader.GetValue(i), CultureInfo.InvariantCulture));
                    int tempLength = Math.Min(tempBytes.Length, c_NVarCharMaxBytes);
                    inWriter.Write((ushort)tempLength);
                    inWriter.Write(tempBytes, 0, tempLength);
                }
            }
            doDone(inWriter, c_DoneCount | c_DoneMore, tempCount);
        }

        private static void doToken(BinaryWriter inWriter, byte inToken, Action<BinaryWriter> inBody) {
            MemoryStream tempBody = new MemoryStream();
            inBody(new BinaryWriter(tempBody, Encoding.Unicode));
            inWriter.Write(inToken);
            inWriter.Write((ushort)tempBody.Length);
            inWriter.Write(tempBody.ToArray());
        }

        private static void doEnvChange(BinaryWriter inWriter, byte inType, Action<BinaryWriter> inValues) {
            doToken(inWriter, 0xE3, w => { w.Write(inType); inValues(w); });
        }

        /// <summary>
        /// Writes the error and the DONE that ends the failed request.
        /// </summary>
        private static void doError(BinaryWriter inWriter, int inNumber, byte inState, byte inClass, string inMessage) {
            doToken(inWriter, 0xAA, w => {
                w.Write(inNumber);
                w.Write(inState);
                w.Write(inClass);
                w.Write((ushort)inMessage.Length);
                w.Write(Encoding.Unicode.GetBytes(inMessage));
                doBVarChar(w, "SQLServerStandIn");
                doBVarChar(w, string.Empty);
                w.Write(1);
            });
            doDone(inWriter, c_DoneError, 0);
        }

        private static void doDone(BinaryWriter inWriter, ushort inStatus, long inRowCount) {
            inWriter.Write((byte)0xFD);
            inWriter.Write(inStatus);
            inWriter.Write((ushort)0xC1);
            inWriter.Write(inRowCount);
        }

        private static void doBVarChar(BinaryWriter inWriter, string inText) {
            inWriter.Write((byte)inText.Length);
            inWriter.Write(Encoding.Unicode.GetBytes(inText));
        }
    }
}
