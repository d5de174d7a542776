// Stand-in for the maker's framework lorrevia.com.Bridge.Common, which can't be had here:
// the records, cipher, time, error and path helpers that the watch task calls, and the service
// base that holds the stop demand. Written from the task's calls; see README.md.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace lorrevia.com.Bridge.Common {

    /// <summary>
    /// A positional string record. Each slot is written as its length, ':' and its text, so any
    /// text, a nested record included, reads back as it was.
    /// </summary>
    public class BSTRX {
        public enum StringStyle {
            Plain
        }

        private List<string> m_ItemList;

        public BSTRX() {
            m_ItemList = new List<string>();
        }

        public BSTRX(int inCount) : this() {
            for (int i = 0; i < inCount; i++) {
                m_ItemList.Add(string.Empty);
            }
        }

        public BSTRX(string[] inItems) {
            m_ItemList = new List<string>(inItems);
        }

        public BSTRX(string inText, StringStyle inStringStyle) : this() {
            int tempIndex = 0;
            while (tempIndex < inText.Length) {
                int tempColon = inText.IndexOf(':', tempIndex);
                if (tempColon < 0) {
                    throw new FormatException("BSTRX: no length at " + tempIndex);
                }
                int tempLength = int.Parse(inText.Substring(tempIndex, tempColon - tempIndex));
                m_ItemList.Add(inText.Substring(tempColon + 1, tempLength));
                tempIndex = tempColon + 1 + tempLength;
            }
        }

        public string this[int inIndex] {
            get { return m_ItemList[inIndex]; }
            set { m_ItemList[inIndex] = value ?? string.Empty; }
        }

        public List<string> ItemList {
            get { return m_ItemList; }
        }

        public string[] Items {
            get { return m_ItemList.ToArray(); }
        }

        public string Plain {
            get {
                StringBuilder tempSB = new StringBuilder();
                foreach (string tempItem in m_ItemList) {
                    string tempText = tempItem ?? string.Empty;
                    tempSB.Append(tempText.Length).Append(':').Append(tempText);
                }
                return tempSB.ToString();
            }
        }
    }

    /// <summary>
    /// One comma-separated line; an item holding a comma or a quote is quoted.
    /// </summary>
    public class CSV {
        private string[] m_Items;

        public CSV(string inLine) {
            List<string> tempList = new List<string>();
            StringBuilder tempSB = new StringBuilder();
            bool tempQuoted = false;
            for (int i = 0; i < inLine.Length; i++) {
                char tempChar = inLine[i];
                if (tempQuoted) {
                    if (tempChar == '"' && i + 1 < inLine.Length && inLine[i + 1] == '"') {
                        tempSB.Append('"');
                        i++;
                    } else if (tempChar == '"') {
                        tempQuoted = false;
                    } else {
                        tempSB.Append(tempChar);
                    }
                } else if (tempChar == '"') {
                    tempQuoted = true;
                } else if (tempChar == ',') {
                    tempList.Add(tempSB.ToString());
                    tempSB.Clear();
                } else {
                    tempSB.Append(tempChar);
                }
            }
            if (inLine.Length > 0) {
                tempList.Add(tempSB.ToString());
            }
            m_Items = tempList.ToArray();
        }

        public CSV(int inCount) {
            m_Items = new string[inCount];
            for (int i = 0; i < inCount; i++) {
                m_Items[i] = string.Empty;
            }
        }

        public string[] Items {
            get { return m_Items; }
        }

        public string this[int inIndex] {
            get { return m_Items[inIndex]; }
            set { m_Items[inIndex] = value; }
        }

        public string Plain {
            get {
                string[] tempItems = new string[m_Items.Length];
                for (int i = 0; i < m_Items.Length; i++) {
                    tempItems[i] = (m_Items[i].IndexOfAny(new char[] { ',', '"' }) < 0) ? m_Items[i] : "\"" + m_Items[i].Replace("\"", "\"\"") + "\"";
                }
                return string.Join(",", tempItems);
            }
        }
    }

    public class CheckMethod {
        /// <summary>
        /// True when both arrays have the same items in the same order.
        /// </summary>
        public static bool CompareStrings(string[] inStrings1, string[] inStrings2, bool inIgnoreCase) {
            if (inStrings1 == null || inStrings2 == null) {
                return inStrings1 == inStrings2;
            }
            if (inStrings1.Length != inStrings2.Length) {
                return false;
            }
            for (int i = 0; i < inStrings1.Length; i++) {
                if (string.Compare(inStrings1[i], inStrings2[i], inIgnoreCase) != 0) {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// AES with a key derived from the password; the text is Base64 of the IV and the cipher text.
    /// </summary>
    public class CryptoP2 {
        private byte[] m_Key;

        public CryptoP2(string inPassword) {
            m_Key = SHA256.HashData(Encoding.UTF8.GetBytes(inPassword ?? string.Empty));
        }

        public string Encode(string inText) {
            using (Aes tempAes = Aes.Create()) {
                tempAes.Key = m_Key;
                byte[] tempCipher = tempAes.EncryptCbc(Encoding.UTF8.GetBytes(inText), tempAes.IV);
                byte[] tempOut = new byte[tempAes.IV.Length + tempCipher.Length];
                tempAes.IV.CopyTo(tempOut, 0);
                tempCipher.CopyTo(tempOut, tempAes.IV.Length);
                return Convert.ToBase64String(tempOut);
            }
        }

        public string Decode(string inText) {
            byte[] tempIn = Convert.FromBase64String(inText);
            using (Aes tempAes = Aes.Create()) {
                tempAes.Key = m_Key;
                byte[] tempIV = new byte[16];
                Array.Copy(tempIn, tempIV, 16);
                return Encoding.UTF8.GetString(tempAes.DecryptCbc(tempIn.AsSpan(16), tempIV));
            }
        }
    }

    public class UTCDateTime {
        private DateTime m_DateTime;

        public UTCDateTime(DateTime inDateTime) {
            m_DateTime = inDateTime;
        }

        public DateTime DateTime {
            get { return m_DateTime; }
        }

        public static UTCDateTime NowDateTime {
            get { return new UTCDateTime(DateTime.UtcNow); }
        }

        /// <summary>
        /// The value of a time that has not been set yet.
        /// </summary>
        public static UTCDateTime InitialDateTime {
            get { return new UTCDateTime(DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)); }
        }

        public static UTCDateTime MinDateTime {
            get { return new UTCDateTime(DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)); }
        }
    }

    public class UserException : Exception {
        public UserException(string inMessage) : base(inMessage) {
        }

        /// <summary>
        /// The number and text of each error that the server sent, one a line.
        /// </summary>
        public static string GetSQLErrorMessage(SqlException inSqlException) {
            StringBuilder tempSB = new StringBuilder();
            foreach (SqlError tempSqlError in inSqlException.Errors) {
                tempSB.AppendLine("Number:" + tempSqlError.Number + " " + tempSqlError.Message);
            }
            return tempSB.ToString().TrimEnd();
        }

        /// <summary>
        /// The type and message of the exception and of each inner one, one a line.
        /// </summary>
        public static string GetExceptionMessage(Exception inException) {
            StringBuilder tempSB = new StringBuilder();
            for (Exception tempException = inException; tempException != null; tempException = tempException.InnerException) {
                tempSB.AppendLine(tempException.GetType().FullName + ": " + tempException.Message);
            }
            return tempSB.ToString().TrimEnd();
        }
    }

    public enum CheckPathResultCode {
        OK,
        Empty,
        Invalid
    }

    public class FileControl {
        public static CheckPathResultCode CheckFilePath(string inPath, out FileInfo outFileInfo) {
            outFileInfo = null;
            if (string.IsNullOrWhiteSpace(inPath)) {
                return CheckPathResultCode.Empty;
            }
            try {
                outFileInfo = new FileInfo(inPath);
                return CheckPathResultCode.OK;
            } catch (Exception) {
                return CheckPathResultCode.Invalid;
            }
        }
    }

    public class BRGEnvironments {
        public const int DefaultServiceSleepIntervalMilliSeconds = 100;
    }

    /// <summary>
    /// The service that runs the tasks; it holds the stop demand that each task looks at.
    /// </summary>
    public class NTServiceBase {
        private volatile bool m_StateOfStopDemand;

        public bool StateOfStopDemand {
            get { return m_StateOfStopDemand; }
        }

        public void DemandStop() {
            m_StateOfStopDemand = true;
        }
    }
}
