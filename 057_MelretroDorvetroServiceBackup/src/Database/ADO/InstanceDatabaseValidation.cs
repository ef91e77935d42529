/*
 * Checks that a database operation's target instance and database are usable before the operation
 * starts, and records what it learns in the operation's shared config. Validate opens one
 * connection to the instance, with no database named, and passes it to each query helper in turn.
 * The major version and case sensitivity are stored first because the name lookup that follows
 * depends on case sensitivity. The matched name then drives the availability check and, for full
 * backups only, the size estimate. Every query uses the service's configured SqlQueryTimeout.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;

using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Database.ADO
{
    internal static class InstanceDatabaseValidation
    {
        /// <summary>
        /// Changes parentOperation.OperationConfig in place; a failed check throws PBException,
        /// errors from opening the connection propagate, and the using block closes the connection
        /// on every path.
        /// </summary>
        internal static void Validate(DatabaseOperation parentOperation)
        {
            InternalDatabaseOperationConfig operationConfig = parentOperation.OperationConfig;

            using (SqlConnection dbConn = ConnectionManager.OpenDBConnection(operationConfig.CompleteServerInstanceName))
            {
                SqlServerVersionMajor sqlServerVersionMajor;
                if (!IsValidSqlServerOSCombo(dbConn, operationConfig.CompleteServerInstanceName, out sqlServerVersionMajor))
                {
                    throw new PBException();
                }
                operationConfig.SqlServerVersionMajor = sqlServerVersionMajor;

                // Stored before the name search because the search below chooses case-insensitive
                // matching from this flag.
                operationConfig.IsInstanceCaseSensitive = IsInstanceCaseSensitive(dbConn);

                // query sysdatabases table in master database for a list of database names
                List<string> databaseNames = GetDatabaseList(dbConn);

                //find a match by name, case sensitive only if the instance is
                bool databaseExists = false;
                foreach (string databaseName in databaseNames)
                {
                    // The third argument is ignoreCase, so on a case-insensitive instance a
                    // requested "sales" matches a server database "Sales", and the config is then
                    // rewritten to the server's spelling for the later queries and messages.
                    if (String.Compare(operationConfig.DatabaseName, databaseName, !operationConfig.IsInstanceCaseSensitive) == 0)
                    {
                        operationConfig.DatabaseName = databaseName;
                        databaseExists = true;
                        break;
                    }
                }

                //error, fail fast
                if (!databaseExists && operationConfig.OperationType == OperationType.FullBackup)
                {
                    // Only full backups require the database to exist; other operation types
                    // continue with databaseExists false and skip the availability check below.
                    throw new PBException(String.Format(
                        BackupServiceResources.Exception_DatabaseDoesNotExist,                        
                        operationConfig.DatabaseName,
                        operationConfig.CompleteServerInstanceName));
                }

                // The && short-circuits, so has_dbaccess is queried only for a name that was found
                // on the server.
                if (databaseExists && !IsDatabaseAvailable(dbConn, operationConfig.DatabaseName))
                {
                    throw new PBException(String.Format(
                        BackupServiceResources.Exception_DatabaseNotAvailable,                        
                        operationConfig.DatabaseName,
                        operationConfig.CompleteServerInstanceName));
                }

                //need DatabaseSize exclusively for backups
                if (operationConfig.OperationType == OperationType.FullBackup)
                {
                    // Stored in kilobytes, as GetDatabaseSize returns.
                    operationConfig.DatabaseSize = GetDatabaseSize(dbConn, operationConfig.DatabaseName);
                }
            }
        }

        private static bool IsValidSqlServerOSCombo(SqlConnection dbConn, string completeServerInstanceName,
            out SqlServerVersionMajor sqlServerVersionMajor)
        {
            if (completeServerInstanceName == null)
            {
                throw new ArgumentNullException("completeServerInstanceName");
            }

            int versionNumber;
            using (SqlCommand command = dbConn.CreateCommand())
            {
                command.CommandType = System.Data.CommandType.Text;
                // Keeps the text before the first dot of ProductVersion and casts it to int, so
                // "15.0.2000.5" yields 15.
                command.CommandText = "USE master SELECT CAST(LEFT(CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), CHARINDEX('.', CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128))) - 1) AS int)";
                command.CommandTimeout = BackupServer.Instance.ServiceConfig.SqlQueryTimeout;

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    reader.Read();
                    versionNumber = reader.GetInt32(0);
                }
            }
            // The integer is cast to the enum without checking it against the enum's defined
            // members.
            sqlServerVersionMajor = (SqlServerVersionMajor)versionNumber;
            return true;
        }

        private static bool IsInstanceCaseSensitive(SqlConnection dbConn)
        {
            using (SqlCommand command = dbConn.CreateCommand())
            {
                command.CommandType = System.Data.CommandType.Text;
                // Returns 1 only when the server's collation treats lowercase and uppercase "a" as
                // different.
                command.CommandText = "SELECT CAST(case when 'a' <> 'A' then 1 else 0 end AS bit)";
                command.CommandTimeout = BackupServer.Instance.ServiceConfig.SqlQueryTimeout;

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    reader.Read();
                    return reader.GetBoolean(0);
                }
            }
        }

        private static List<string> GetDatabaseList(SqlConnection dbConn)
        {
            List<string> databaseNames = new List<string>();
            using (SqlCommand command = dbConn.CreateCommand())
            {
                command.CommandType = System.Data.CommandType.Text;
                command.CommandText = "SELECT [name] FROM sysdatabases";
                command.CommandTimeout = BackupServer.Instance.ServiceConfig.SqlQueryTimeout;

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The tempdb check below ignores case whatever the instance setting, so a
                        // request for "TempDB" never matches, and a full backup of it fails as a
                        // nonexistent database.
                        string databaseName = reader.GetString(0);

                        //tempdb is a restricted database, so we will not allow it to be backed up
                        if (String.Compare(databaseName, "tempdb", true) == 0)
                        {
                            continue;
                        }
                        databaseNames.Add(databaseName);
                    }
                }
            }
            return databaseNames;
        }

        private static bool IsDatabaseAvailable(SqlConnection dbConn, string databaseName)
        {
            using (SqlCommand command = dbConn.CreateCommand())
            {
                command.CommandType = System.Data.CommandType.Text;
                command.CommandText = "SELECT CAST(has_dbaccess(@databaseName) AS bit)";
                // A null name is sent as DBNull, because AddWithValue needs a database null rather
                // than a C# null.
                command.Parameters.AddWithValue("@databaseName", (object)databaseName ?? DBNull.Value);
                command.CommandTimeout = BackupServer.Instance.ServiceConfig.SqlQueryTimeout;

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    reader.Read();
                    return reader.GetBoolean(0);
                }
            }
        }

        /// <returns>database size in kilobytes.</returns>        
        private static long GetDatabaseSize(SqlConnection dbConn, string databaseName)
        {
            // Four queries on one connection: total file pages, a page-size factor, unused data
            // pages and unused log space; the result is total minus unused.
            double rawSize;
            double pagesize;

            using (SqlCommand command = dbConn.CreateCommand())
            {
                command.CommandType = System.Data.CommandType.Text;

                // PrependUse makes dbo.sysfiles resolve in the target database; the two subqueries
                // split the files on status bit 64 and are summed.
                command.CommandText = PrependUse(databaseName, "SELECT " +
                    "(select sum(convert(float,size)) from dbo.sysfiles where (status & 64 = 0))," +
                    "(select sum(convert(float,size)) from dbo.sysfiles where (status & 64 <> 0))");
                command.CommandTimeout = BackupServer.Instance.ServiceConfig.SqlQueryTimeout;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    reader.Read();
                    rawSize = reader.GetDouble(0) + reader.GetDouble(1);
                }
            }

            using (SqlCommand command = dbConn.CreateCommand())
            {
                command.CommandType = System.Data.CommandType.Text;
                // The master.dbo prefix keeps this query independent of the USE issued above; the
                // value is divided by 1024 and then multiplied with page counts.
                command.CommandText = "select convert(float,low/1024.) from master.dbo.spt_values where number = 1 and type = 'E'";
                command.CommandTimeout = BackupServer.Instance.ServiceConfig.SqlQueryTimeout;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    reader.Read();
                    pagesize = reader.GetDouble(0);
                }
            }

            // Converts the page total into the same unit as the return value, e.g. 1200 pages
            // times a factor of 8 gives 9600.
            rawSize *= pagesize;

            double reservedAndUnusedSpace;
            using (SqlCommand command = dbConn.CreateCommand())
            {
                command.CommandType = System.Data.CommandType.Text;

                command.CommandText = PrependUse(databaseName, "SELECT " +
                    "(select sum(convert(float,size)) from dbo.sysfiles where (status & 64 = 0))," +
                    "(select sum(convert(float,reserved)) from dbo.sysindexes where indid in (0, 1, 255))");
                command.CommandTimeout = BackupServer.Instance.ServiceConfig.SqlQueryTimeout;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    reader.Read();
                    // Data-file pages minus the pages reserved by sysindexes rows with indid 0, 1
                    // or 255, leaving pages allocated to files but not reserved.
                    reservedAndUnusedSpace = reader.GetDouble(0) - reader.GetDouble(1);
                }
            }

            reservedAndUnusedSpace *= pagesize;

            double databaseLogUnused;
            using (SqlCommand command = dbConn.CreateCommand())
            {                            
                command.CommandType = System.Data.CommandType.Text;
                
                // DBCC SQLPERF(LOGSPACE) reports log size in MB and percent used; the product with
                // 10.24 gives unused kilobytes, so a 2 MB log that is 25% used gives 2 × 75 ×
                // 10.24 = 1536.
                command.CommandText = "create table #tmplog (dbname sysname null, log_size float null, log_space_used float null, status int);" +
                    "INSERT INTO #tmplog EXEC ('DBCC SQLPERF(LOGSPACE)');" + "SELECT t.log_size*(100-t.log_space_used)*10.24 AS [SpaceAvailable] FROM master.dbo.sysdatabases AS dtb LEFT OUTER JOIN #tmplog t ON t.dbname = dtb.name WHERE (dtb.name=@databaseName);" +
                    "drop table #tmplog";
                // The name is sent as a parameter here rather than spliced in with PrependUse,
                // because it is matched against sysdatabases.name.
                command.Parameters.AddWithValue("@databaseName", (object)databaseName ?? DBNull.Value);
                    
                //return pages which are not in use
                command.CommandTimeout = BackupServer.Instance.ServiceConfig.SqlQueryTimeout;
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    reader.Read();
                    databaseLogUnused = reader.GetDouble(0);
                }
            }

            double totalUnusedSpace = reservedAndUnusedSpace + databaseLogUnused;

            // With 9600 total, 800 unused data and 1536 unused log this returns 7264; the cast
            // drops any fractional part.
            return (long) (rawSize - totalUnusedSpace);
        }

        private static string PrependUse(string databaseName, string sql)
        {
            // With no name the SQL runs in the connection's current database context.
            if (String.IsNullOrEmpty(databaseName))
            {
                return sql;
            }

            StringBuilder sb = new StringBuilder();
            // Doubling ']' keeps the bracketed identifier intact, so a name "a]b" becomes "USE
            // [a]]b]; ".
            sb.AppendFormat("USE [{0}]; ", databaseName.Replace("]", "]]"));
            sb.Append(sql);

            return sb.ToString();
        }
    }
}
