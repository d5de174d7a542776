// Stand-in for the maker's settings file class (lorrevia.com.Bridge.Common.INIFile), which can't
// be had here: a plain key=value text file, one line a value, '\' escaping line breaks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace lorrevia.com.Bridge.Common {

    public class INIFile {
        private string m_FilePath;
        private bool m_ReadOnly;
        private string m_LastText;
        private Dictionary<string, string[]> m_Values;
        private List<string> m_Keys;

        public INIFile(string inFolderPath, string inFileName, bool inReadOnly) {
            m_FilePath = Path.Combine(inFolderPath, inFileName);
            m_ReadOnly = inReadOnly;
            m_LastText = null;
            Refresh();
        }

        public INIFileItem this[string inKey] {
            get { return new INIFileItem(this, inKey); }
        }

        internal string[] GetValues(string inKey) {
            string[] tempValues;
            return m_Values.TryGetValue(inKey, out tempValues) ? tempValues : new string[0];
        }

        internal void SetValues(string inKey, string[] inValues) {
            if (!m_Values.ContainsKey(inKey)) {
                m_Keys.Add(inKey);
            }
            m_Values[inKey] = inValues;
        }

        /// <summary>
        /// Reads the file again; true only when its text changed since it was last read or saved.
        /// </summary>
        public bool Refresh() {
            string tempText = File.Exists(m_FilePath) ? File.ReadAllText(m_FilePath) : string.Empty;
            if (tempText == m_LastText) {
                return false;
            }
            m_LastText = tempText;
            m_Values = new Dictionary<string, string[]>();
            m_Keys = new List<string>();
            foreach (string tempLine in tempText.Split('\n')) {
                int tempIndex = tempLine.IndexOf('=');
                if (tempLine.StartsWith(";") || tempIndex < 0) {
                    continue;
                }
                string tempKey = tempLine.Substring(0, tempIndex);
                List<string> tempValues = new List<string>(GetValues(tempKey));
                tempValues.Add(Unescape(tempLine.Substring(tempIndex + 1).TrimEnd('\r')));
                SetValues(tempKey, tempValues.ToArray());
            }
            return true;
        }

        public void Save(string inSystemCD) {
            if (m_ReadOnly) {
                throw new InvalidOperationException("INIFile is read only: " + m_FilePath);
            }
            StringBuilder tempSB = new StringBuilder();
            tempSB.Append("; " + inSystemCD + "\n");
            foreach (string tempKey in m_Keys) {
                foreach (string tempValue in m_Values[tempKey]) {
                    tempSB.Append(tempKey + "=" + Escape(tempValue) + "\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_FilePath)));
            File.WriteAllText(m_FilePath, tempSB.ToString());
            m_LastText = tempSB.ToString();
        }

        private static string Escape(string inValue) {
            return inValue.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private static string Unescape(string inValue) {
            StringBuilder tempSB = new StringBuilder();
            for (int i = 0; i < inValue.Length; i++) {
                if (inValue[i] == '\\' && i + 1 < inValue.Length) {
                    i++;
                    tempSB.Append(inValue[i] == 'n' ? '\n' : inValue[i] == 'r' ? '\r' : inValue[i]);
                } else {
                    tempSB.Append(inValue[i]);
                }
            }
            return tempSB.ToString();
        }
    }

    /// <summary>
    /// One key of an INIFile; a single value reads as its default where the key is absent.
    /// </summary>
    public class INIFileItem {
        private INIFile m_INIFile;
        private string m_Key;

        internal INIFileItem(INIFile inINIFile, string inKey) {
            m_INIFile = inINIFile;
            m_Key = inKey;
        }

        public string[] Params {
            get { return m_INIFile.GetValues(m_Key); }
            set { m_INIFile.SetValues(m_Key, value); }
        }

        public string GetStringSingleValue(string inDefault) {
            string[] tempValues = Params;
            return tempValues.Length == 0 ? inDefault : tempValues[0];
        }

        public bool GetBoolSingleValue(bool inDefault) {
            string[] tempValues = Params;
            return tempValues.Length == 0 ? inDefault : bool.Parse(tempValues[0]);
        }

        public int GetIntSingleValue(int inDefault) {
            string[] tempValues = Params;
            return tempValues.Length == 0 ? inDefault : int.Parse(tempValues[0]);
        }

        public void SetStringSingleValue(string inValue) {
            Params = new string[] { inValue };
        }

        public void SetBoolSingleValue(bool inValue) {
            SetStringSingleValue(inValue.ToString());
        }

        public void SetIntSingleValue(int inValue) {
            SetStringSingleValue(inValue.ToString());
        }
    }
}
