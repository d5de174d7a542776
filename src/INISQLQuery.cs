/*
 * Holds one monitoring query (its code, SQL text, timeout and database) and splits the text into
 * single statements. QueryString keeps the text as entered, while Querys is computed lazily by
 * GetQuerys and cached until the text changes. Both setters and the EncodeString setter clear that
 * cache. Splitting works line by line on Environment.NewLine, then on semicolons outside
 * single-quoted literals, and gives each statement a trailing semicolon. EncodeString packs the
 * fields into a four-slot BSTRX string, which INISQLConnection nests in its own encoding.
 */
using System;
using System.Collections.Generic;
using System.Text;

using lorrevia.com.Bridge.Common;

namespace lorrevia.com.UCS.Watch
{
    public class INISQLQuery
    {
        /// <summary>
        /// クエリーCD
        /// </summary>
        private string m_QueryCD;

        /// <summary>
        /// クエリー文字列
        /// </summary>
        private string m_QueryString;

        /// <summary>
        /// クエリー
        /// </summary>
        private string[] m_Querys;

        /// <summary>
        /// A single quote toggles literal state in SplitSQL. A doubled quote inside a literal
        /// toggles twice and leaves the state unchanged, so an escaped quote does not end the
        /// literal.
        /// </summary>
        private const char c_Literal = '\'';

        /// <summary>
        /// 実行を中断するまでの秒数
        /// -1は監視に定義された値を使う
        /// </summary>
        private int m_CommandTimeoutSeconds;

        /// <summary>
        /// 実行されているDB名
        /// </summary>
        private string m_DBName;

        /// <summary>
        /// クエリーCD順
        /// </summary>
        public static int SortOrder(INISQLQuery inINISQLQuery1, INISQLQuery inINISQLQuery2)
        {
            // Orders by QueryCD using culture-sensitive string.Compare.
            return string.Compare(inINISQLQuery1.QueryCD, inINISQLQuery2.QueryCD);
        }

        /// <summary>
        /// クエリーCD
        /// </summary>
        public string QueryCD
        {
            get
            {
                return m_QueryCD;
            }
            set
            {
                m_QueryCD = value;
            }
        }

        /// <summary>
        /// クエリー文字列
        /// </summary>
        public string QueryString
        {
            get
            {
                return m_QueryString;
            }
            set
            {
                // The cache is cleared only when the text actually changes, so assigning the same
                // text keeps the cached split.
                if (m_QueryString != value)
                {
                    m_QueryString = value;
                    m_Querys = null;
                }
            }
        }

        /// <summary>
        /// クエリー
        /// </summary>
        public string[] Querys
        {
            get
            {
                // The split is computed on the first read after a change, then reused until
                // QueryString, Querys or EncodeString is set.
                if (m_Querys == null)
                {
                    m_Querys = GetQuerys(m_QueryString);
                }
                return m_Querys;
            }
            // This setter writes m_QueryString directly and clears the cached split. Each line is
            // split on ';' without regard to quotes, so a quoted ';' is split too. For example,
            // "a;b" becomes "a;b;".
            set
            {
                StringBuilder tempSB = new StringBuilder();
                foreach (string tempQueryLine in value)
                {
                    foreach (string tempQuery in tempQueryLine.Split(new string[] { ";", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string tempValue = tempQuery.Trim();
                        // Whitespace-only pieces are dropped, so the lines a; ;b produce a;b;.
                        if (tempValue.Length == 0) continue;
                        tempSB.Append(tempValue + ";");
                    }
                }
                m_QueryString = tempSB.ToString();
                m_Querys = null;
            }
        }

        /// <summary>
        /// クエリーから@が消された文字列を取得する
        /// </summary>
        public static string GetQueryString(string inQueryString)
        {
            // Puts each statement on its own line, with a newline after the last one as well.
            // Example: select 1;select 2 becomes select 1; and select 2; on separate lines.
            StringBuilder tempSB = new StringBuilder();
            foreach (string tempQuery in GetQuerys(inQueryString))
            {
                tempSB.Append(tempQuery + Environment.NewLine);
            }
            return tempSB.ToString();
        }

        /// <summary>
        /// クエリーから@が消されるなどした文字列を取得する
        /// </summary>
        public static string[] GetQuerys(string inQueryString)
        {
            // Only Environment.NewLine separates lines, so text using another line ending stays
            // one line. Each line is trimmed at its ends only. Example: select 'a;b'; select 2
            // gives select 'a;b'; and " select 2;" with the leading space kept.
            List<string> tempList = new List<string>();
            foreach (string tempQueryLine in inQueryString.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (string tempQuery in SplitSQL(tempQueryLine.Trim()))
                {
                    tempList.Add(tempQuery + ";");
                }
            }
            return tempList.ToArray();
        }

        private static string[] SplitSQL(string inString)
        {
            // An empty line yields no statements rather than a lone semicolon.
            if (inString.Length == 0)
            {
                return new string[0];
            }

            List<string> tempList = new List<string>();
            StringBuilder tempSB = new StringBuilder();
            // tempInQuery is true while outside a single-quoted literal, so a semicolon splits
            // only there.
            bool tempInQuery = true;
            for (int Cou = 0; Cou < inString.Length; Cou++)
            {
                if (tempInQuery && inString[Cou] == ';')
                {
                    // An empty piece is skipped, so a;;b gives a and b, and a leading semicolon
                    // adds nothing.
                    if (tempSB.Length != 0)
                    {
                        tempList.Add(tempSB.ToString());
                        tempSB = new StringBuilder();
                    }
                }
                else
                {
                    tempSB.Append(inString[Cou].ToString());
                    if (inString[Cou] == c_Literal)
                    {
                        if (tempInQuery)
                        {
                            tempInQuery = false;
                        }
                        else
                        {
                            tempInQuery = true;
                        }
                    }
                }
            }
            // The last piece is kept even without a closing semicolon. An unclosed quote keeps the
            // rest of the line as one piece.
            if (tempSB.Length != 0)
            {
                tempList.Add(tempSB.ToString());
            }
            return tempList.ToArray();
        }

        /// <summary>
        /// 実行を中断するまでの秒数
        /// -1は監視に定義された値を使う
        /// </summary>
        public int CommandTimeoutSeconds
        {
            get
            {
                // Only -1 is resolved to the monitor-wide command timeout. The field keeps -1 for
                // EncodeString.
                if (m_CommandTimeoutSeconds == (-1)) return INISQLServerWatch.DefaultCommandTimeoutSeconds;
                return m_CommandTimeoutSeconds;
            }
            set
            {
                m_CommandTimeoutSeconds = value;
            }
        }

        /// <summary>
        /// 実行されているDB名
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
        /// 入出力文字列
        /// </summary>
        public string EncodeString
        {
            get
            {
                // The raw timeout is stored, so -1 survives a round trip.
                BSTRX tempSTRX = new BSTRX(4);
                tempSTRX[0] = m_QueryCD;
                tempSTRX[1] = m_QueryString;
                tempSTRX[2] = m_CommandTimeoutSeconds.ToString();
                tempSTRX[3] = m_DBName;
                return tempSTRX.Plain;
            }
            set
            {
                BSTRX tempSTRX = new BSTRX(value, BSTRX.StringStyle.Plain);
                m_QueryCD = tempSTRX[0];
                m_QueryString = tempSTRX[1];
                m_Querys = null;
                m_CommandTimeoutSeconds = int.Parse(tempSTRX[2]);
                // An encoding with only three items has no database slot and loads an empty
                // DBName.
                if (tempSTRX.Items.Length < 4)
                {
                    m_DBName = string.Empty;
                }
                else
                {
                    m_DBName = tempSTRX[3];
                }
            }
        }

        /// <summary>
        /// 初期化コンストラクタ
        /// </summary>
        public INISQLQuery()
        {
            // A timeout of -1 defers to INISQLServerWatch.DefaultCommandTimeoutSeconds. m_Querys
            // stays null until the first read of Querys.
            m_QueryCD = string.Empty;
            m_QueryString = string.Empty;
            m_CommandTimeoutSeconds = (-1);
            m_DBName = string.Empty;
        }

        /// <summary>
        /// 文字列から初期化コンストラクタ
        /// </summary>
        public INISQLQuery(string inEncodeString)
        {
            // All four fields come from the EncodeString setter, which also leaves the split cache
            // empty.
            EncodeString = inEncodeString;
        }
    }
}
