/*
 * Static helpers that run catalog and monitoring queries on a SqlConnection the caller has already
 * opened, and hand back sizes, counts and timings through out parameters. None of the methods
 * opens or closes the connection. GetAzureMaximumSize reads a database's edition and size limit.
 * GetDBSpace adds up reserved and used pages over all partitions. GetDBFileSpace adds up file
 * sizes and size limits, split into data files and log files, and treats a limit larger than the
 * drive as unlimited. Query runs a list of statements and counts their rows. The space methods
 * turn 8 KB page counts into bytes and throw UserException when a column value cannot be parsed.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Monitor;

namespace lorrevia.com.UCS.Watch {
    public class SQLCommon {
        /// <summary>
        /// Both outputs are set before the query runs, because out parameters must be assigned on
        /// every exit path; if a UserException is thrown, neither output should be used.
        /// </summary>
        public static void GetAzureMaximumSize(SqlConnection inSqlConnection, int inCommandTimeoutSeconds, string inDBName, out string outEdition, out long outMaximumSizeBytes) {
            outEdition = string.Empty;
            outMaximumSizeBytes = -1;

            SqlCommand sqlCommand = new SqlCommand("select DATABASEPROPERTYEX(@DBName,'Edition'), DATABASEPROPERTYEX(@DBName,'MaxSizeInBytes')", inSqlConnection);
            // A null database name is sent as an empty string, so the parameter never carries a
            // null.
            sqlCommand.Parameters.AddWithValue("@DBName", inDBName ?? string.Empty);
            sqlCommand.CommandTimeout = inCommandTimeoutSeconds;

            using (SqlDataReader sqlDataReader = sqlCommand.ExecuteReader()) {
                // An empty result and a failed Read throw different messages, which makes the two
                // cases easy to tell apart in the monitor log.
                if (sqlDataReader.HasRows == false) {
                    throw new UserException("DATABASEPROPERTYEX Error --- No Rows");
                }

                if (sqlDataReader.Read() == false) {
                    throw new UserException("DATABASEPROPERTYEX Error --- Read Rows");
                }
                outEdition = sqlDataReader[0].ToString().Trim();
                // A NULL column reads as an empty string through DBNull.ToString. That fails this
                // parse and raises the invalid-size error.
                if (long.TryParse(sqlDataReader[1].ToString().Trim(), out outMaximumSizeBytes) == false) {
                    throw new UserException("DATABASEPROPERTYEX Error --- Invalid MaxSizeInBytes:" + sqlDataReader[1].ToString());
                }
            }
        }

        /// <summary>
        /// Adds reserved_page_count and used_page_count over every row of the partition-stats join.
        /// The query text is passed back so the caller can report it together with the row count
        /// and elapsed time.
        /// </summary>
        public static void GetDBSpace(SqlConnection inSqlConnection, int inCommandTimeoutSeconds, out long outAllocateSizeBytes, out long outUsedSizeBytes, out string outQueryString, out int outResultCount, out long outAccessMilliSeconds) {

            outQueryString = "select name, type, index_id, row_count, reserved_page_count, used_page_count from sys.dm_db_partition_stats, sys.objects where sys.dm_db_partition_stats.object_id = sys.objects.object_id order by name";

            SqlCommand sqlCommand = new SqlCommand(outQueryString, inSqlConnection);
            sqlCommand.CommandTimeout = inCommandTimeoutSeconds;


            long allocate_page_count = 0;
            long used_page_count = 0;
            // The timer starts before ExecuteReader, so the elapsed time covers running the query
            // and reading every row.
            UTCDateTime startDateTime = UTCDateTime.NowDateTime;

            outResultCount = 0;

            using (SqlDataReader sqlDataReader = sqlCommand.ExecuteReader()) {
                while (sqlDataReader.Read()) {
                    outResultCount++;
                    int i_page_count;
                    // Each row's count is parsed as an int but added into a long. A total over
                    // many partitions can therefore go past int range without overflowing.
                    if (int.TryParse(sqlDataReader["reserved_page_count"].ToString(), out i_page_count) == false) {
                        throw new UserException("Value Error -- DB Space : reserved_page_count : " + sqlDataReader["reserved_page_count"].ToString() + " : " + outQueryString);
                    }
                    allocate_page_count += i_page_count;

                    int u_page_count;
                    if (int.TryParse(sqlDataReader["used_page_count"].ToString(), out u_page_count) == false) {
                        throw new UserException("Value Error -- DB Space : used_page_count : " + sqlDataReader["used_page_count"].ToString() + " : " + outQueryString);
                    }
                    used_page_count += u_page_count;
                }
            }

            UTCDateTime endDateTime = UTCDateTime.NowDateTime;

            // Pages are 8 KB. For example, 1,280 reserved pages give 1,280 × 8 × 1,024 =
            // 10,485,760 bytes. The arithmetic is done in long because the page totals are long.
            outAllocateSizeBytes = allocate_page_count * 8 * 1024;
            outUsedSizeBytes = used_page_count * 8 * 1024;
            TimeSpan span = endDateTime.DateTime - startDateTime.DateTime;
            outAccessMilliSeconds = (long)span.TotalMilliseconds;
        }

        /// <summary>
        /// Reads only online files (state 0). Type "0" counts as data (rows) and every other type
        /// counts as log. size and max_size are in 8 KB pages. A maximum output of -1 means
        /// unlimited, and it stays -1 once any file of that kind is unlimited.
        /// </summary>
        public static void GetDBFileSpace(SqlConnection inSqlConnection, int inCommandTimeoutSeconds, out long outRowsFileSizeBytes, out long outRowsMaxSizeBytes, out long outLogFileSizeBytes, out long outLogMaxSizeBytes) {

            SqlCommand sqlCommand = new SqlCommand("SELECT name, type, type_desc, state, state_desc, size, max_size, growth, physical_name FROM sys.database_files WHERE state = 0", inSqlConnection);
            sqlCommand.CommandTimeout = inCommandTimeoutSeconds;

            outRowsFileSizeBytes = 0;
            outRowsMaxSizeBytes = 0;
            outLogFileSizeBytes = 0;
            outLogMaxSizeBytes = 0;

            using (SqlDataReader sqlDataReader = sqlCommand.ExecuteReader()) {
                while (sqlDataReader.Read()) {
                    string type = sqlDataReader["type"].ToString();

                    int size;
                    if (int.TryParse(sqlDataReader["size"].ToString(), out size) == false) {
                        throw new UserException("Value Error -- DB File : size : " + sqlDataReader["size"].ToString() + " : " + "SELECT name, type, type_desc, state, state_desc, size, max_size, growth, physical_name FROM sys.database_files WHERE state = 0");
                    }

                    int max_size;
                    if (int.TryParse(sqlDataReader["max_size"].ToString(), out max_size) == false) {
                        throw new UserException("Value Error -- DB File : max_size : " + sqlDataReader["max_size"].ToString() + " : " + "SELECT name, type, type_desc, state, state_desc, size, max_size, growth, physical_name FROM sys.database_files WHERE state = 0");
                    }

                    // A file whose max_size exceeds the page capacity of its drive is treated as
                    // unlimited. When the drive size cannot be found (-1), max_size is left
                    // unchanged.
                    if (max_size != -1) {
                        long drivePageCount = doGetDrivePageCount(sqlDataReader);
                        if ((drivePageCount != -1) && (max_size > drivePageCount)) {
                            max_size = -1;
                        }
                    }

                    if (type == "0") {
                        outRowsFileSizeBytes += size;

                        // Once the total is -1 it stays -1, and later files are not added. For
                        // example, limits of 1,000 and -1 pages give -1, while limits of 1,000 and
                        // 2,000 give 3,000 pages.
                        if (outRowsMaxSizeBytes != -1) {
                            if (max_size == -1) {
                                outRowsMaxSizeBytes = -1;
                            } else {
                                outRowsMaxSizeBytes += max_size;
                            }
                        }
                    } else {
                        outLogFileSizeBytes += size;

                        if (outLogMaxSizeBytes != -1) {
                            if (max_size == -1) {
                                outLogMaxSizeBytes = -1;
                            } else {
                                outLogMaxSizeBytes += max_size;
                            }
                        }
                    }
                }
            }

            // Pages are converted to bytes only after all files are summed, and -1 is skipped so
            // the unlimited marker comes through unchanged.
            outRowsFileSizeBytes *= 8 * 1024;
            if (outRowsMaxSizeBytes != -1) {
                outRowsMaxSizeBytes *= 8 * 1024;
            }

            outLogFileSizeBytes *= 8 * 1024;
            if (outLogMaxSizeBytes != -1) {
                outLogMaxSizeBytes *= 8 * 1024;
            }
        }

        /// <summary>
        /// Throws when FileControl.CheckFilePath rejects the physical path. Returns -1 when the
        /// file is missing or reading the drive fails. Otherwise it returns the drive's total size
        /// in 8 KB pages, the same unit as max_size. For example, a 536,870,912,000-byte drive
        /// gives 536,870,912,000 / 8192 = 65,536,000 pages.
        /// </summary>
        private static long doGetDrivePageCount(SqlDataReader inSqlDataReader) {
            FileInfo dataFileInfo;

            if (FileControl.CheckFilePath(inSqlDataReader["physical_name"].ToString(), out dataFileInfo) != CheckPathResultCode.OK) {
                throw new UserException("Value Error -- DB File : physical_name : " + inSqlDataReader["physical_name"].ToString());
            }

            try {
                if (dataFileInfo.Exists == false) {
                    return -1;
                }

                // The root of the file's directory names the drive that is measured.
                DriveInfo di = new DriveInfo(dataFileInfo.Directory.Root.Name);
                return (long)(di.TotalSize / 8192D);
            } catch {
                return -1;
            }
        }


        /// <summary>
        /// Runs each statement in order on the same connection and counts the rows of all of them
        /// into one total; the elapsed time covers the whole list. An empty array gives 0 rows.
        /// Only the first result set of each statement is read, because NextResult is never called.
        /// </summary>
        public static void Query(SqlConnection inSqlConnection, int inCommandTimeoutSeconds, string[] inQuerys, out int outResultCount, out long outAccessMilliSeconds) {

            UTCDateTime startDateTime = UTCDateTime.NowDateTime;

            outResultCount = 0;

            foreach (string q in inQuerys) {

                SqlCommand sqlCommand = new SqlCommand(q, inSqlConnection);
                sqlCommand.CommandTimeout = inCommandTimeoutSeconds;

                using (SqlDataReader sqlDataReader = sqlCommand.ExecuteReader()) {
                    while (sqlDataReader.Read()) {
                        outResultCount++;
                    }
                }
            }


            UTCDateTime endDateTime = UTCDateTime.NowDateTime;

            TimeSpan span = endDateTime.DateTime - startDateTime.DateTime;
            outAccessMilliSeconds = (long)span.TotalMilliseconds;
        }
    }
}
