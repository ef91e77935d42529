using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Reflection;
using System.Transactions;

using Melretro.Dorvetro.Shared.DorvetroCoreClasses;
using TracerX;

namespace Melretro.Dorvetro.Shared.Helpers
{
    /// <summary>
    /// Helper for database connection
    /// </summary>
    public static class ConnectionHelper
    {
        /// <summary>
        /// Gets available SQL Server instances
        /// </summary>
        /// <returns>Available SQL Server instances in current network</returns>
        public static List<string> GetSQLServerInstances()
        {
            List<string> list = new List<string>();

            // Retrieve the enumerator instance and then the data.
            foreach (DataRow instanceRow in SqlDataSourceEnumerator.Instance.GetDataSources().Rows)
            {
                string serverName = instanceRow["ServerName"].ToString();
                string instanceName = instanceRow["InstanceName"].ToString();

                if (!string.IsNullOrEmpty(instanceName))
                {
                    serverName += string.Format(@"\{0}", instanceName);
                }

                list.Add(serverName);
            }
            return list;
        }

        /// <summary>
        /// Checks if the connection string is valid, also checks if it is a Point Backup
        /// repository and if the version is supported
        /// </summary>
        /// <param name="connectionString">Connection string to test</param>
        public static void TestSqlConnectionString(string connectionString, bool testForDorvetroRepositry)
        {
            try
            {
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Suppress))
                {
                    using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                    {
                        sqlConnection.Open();

                        if (testForDorvetroRepositry)
                        {
                            using (SqlCommand sqlCommand = new SqlCommand("SELECT [version] FROM [dbo].[configuration]", sqlConnection))
                            {
                                Version version = new Version((string) sqlCommand.ExecuteScalar());
                                Version productVersion = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
                                if (version == null || productVersion == null || (version.Major != productVersion.Major || version.Minor != productVersion.Minor))
                                {
                                    throw new PBException(SharedResources.Exception_InvalidRepositoryVersion);
                                }
                            }
                        }
                        sqlConnection.Close();
                    }
                    scope.Complete();
                }
            }
            catch (SqlException)
            {
                Logger.Instance.Verbose("Backup Repository test connecction is failed.");
                throw;
            }
        }

        /// <summary>
        /// Check the version number of the repository.
        /// Use with caution as different SharePoint versions
        /// return different version numbers.
        /// Do not compare SQL Server version numbers to
        /// SharePoint version numbers.
        /// </summary>
        /// <param name="connectionString">
        /// Connection string of database to test.
        /// </param>
        public static Version GetRepositoryVersion(string connectionString)
        {
            Version repositoryVersion = new Version(1, 0);
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Suppress))
            {
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    try
                    {
                        using (SqlCommand sqlCommand = new SqlCommand("SELECT [version] FROM [dbo].[configuration]", sqlConnection))
                        {
                            repositoryVersion = new Version((string)sqlCommand.ExecuteScalar());
                        }
                    }
                    catch (Exception ex)
                    {
                        Shared.Logger.Instance.Error("A problem ocurred reviewing the version of SharePoint Backup Repository.", ex);
                    }
                    sqlConnection.Close();
                }
                scope.Complete();
            }
            return repositoryVersion;
        }
    } // class
} // namespace
