/*
 * Lists the user databases on a server and drops system databases, and on RDS hosts the RDS
 * databases as well. It then applies an optional include list and an optional exclude list, both
 * compared without regard to case. As a SQLRetryBase subclass, DoAccess runs inside the DoSQL
 * retry loop and keeps the result in DBNames. The static overloads let callers run the same
 * listing on their own connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using lorrevia.com.Bridge.Common;

namespace lorrevia.com.UCS.Watch
{
    public class SQLGetDBNames:SQLRetryBase
    {
        /// <summary>
        /// Stays null until DoAccess completes.
        /// </summary>
        private string[] m_DBNames;

        public string[] DBNames
        {
            get { return m_DBNames; }
        }

        public SQLGetDBNames(WTCSQLServer inWTCSQLServer,INISQLConnection inINISQLConnection) : base(inWTCSQLServer,inINISQLConnection)
        {

        }

        public override void DoAccess(SqlConnection inSqlConnection)
        {
            m_DBNames = GetTargetDBNames(inSqlConnection,INISQLConnection);
        }

        /// <summary>
        /// Lists every non-system database with no include or exclude filtering.
        /// </summary>
        public static string[] GetDBNames(SqlConnection inSqlConnection, SQLHostTypeCode inSQLHostType, int inCommandTimeoutSeconds)
        {
            return GetTargetDBNames(inSqlConnection, inSQLHostType,false,new string[] {},false,new string[]{},inCommandTimeoutSeconds);
        }

        public static string[] GetTargetDBNames(SqlConnection inSqlConnection,INISQLConnection inINISQLConnection)
        {
            return GetTargetDBNames(inSqlConnection, inINISQLConnection.SQLHostType, inINISQLConnection.SelectDB_Enable,
                                    inINISQLConnection.SelectDatabases,
                                    inINISQLConnection.FilterDB_Enable, inINISQLConnection.FilterDatabases,
                                    inINISQLConnection.GetAllDBCommandTimeoutSeconds);
        }

        /// <summary>
        /// Throws when sys.databases returns no rows. An empty array can still come back when
        /// filtering removes every name.
        /// </summary>
        public static string[] GetTargetDBNames(SqlConnection inSqlConnection, SQLHostTypeCode inSQLHostType, bool inSelectDB_Enable,string[] inSelectDatabases,bool inFilterDB_Enable,string[] inFilterDatabases,int inCommandTimeoutSeconds)
        {
            List<string> dbNamesList = new List<string>();

            SqlCommand sqlCommand = new SqlCommand("select name from sys.databases order by name", inSqlConnection);
            sqlCommand.CommandTimeout = inCommandTimeoutSeconds;

            using (SqlDataReader sqlDataReader = sqlCommand.ExecuteReader()) {
                if (sqlDataReader.HasRows == false) {
                    throw new UserException("sys.databases Error --- Database Not Found");
                }
                while (sqlDataReader.Read()) {
                    string dbName = sqlDataReader[0].ToString().Trim();
                    if (INISQLConnection.IsSystemDatabases(dbName)) {
                        continue;
                    }
                    if (inSQLHostType == SQLHostTypeCode.RDS_SQLServer) {
                        if (INISQLConnection.IsRDSDatabases(dbName)) {
                            continue;
                        }
                    }


                    // Names are lowercased only for comparison, so "Sales" matches a list entry
                    // "SALES", and the result keeps the server's original case.
                    string checkDBName = dbName.ToLower();
                    // The include check runs first and the exclude check second, so a name on both
                    // lists is left out. If selection is enabled with an empty list, no database
                    // passes.
                    if ((inSelectDB_Enable) && (!CheckDBName(checkDBName,inSelectDatabases))) {
                        continue;
                    }
                    if ((inFilterDB_Enable) && (CheckDBName(checkDBName, inFilterDatabases))) {
                        continue;
                    }


                    dbNamesList.Add(dbName);
                }
            }

            return dbNamesList.ToArray();
        }

        /// <summary>
        /// The caller must pass inDBName already lowercased; only the list entries are lowercased
        /// here.
        /// </summary>
        private static bool CheckDBName(string inDBName,string[] inDatabases)
        {
            foreach (string iniDBName in inDatabases) {
                if (inDBName == iniDBName.ToLower()) {
                    return true;
                }
            }

            return false;
        }

    }
}
