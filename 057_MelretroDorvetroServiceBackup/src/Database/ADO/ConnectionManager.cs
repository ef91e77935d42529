using System.Data.SqlClient;

using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Database.ADO
{
    internal static class ConnectionManager
    {
        internal static SqlConnection OpenDBConnection(string completeServerInstanceName)
        {
            return OpenDBConnection(completeServerInstanceName, null);
        }

        internal static SqlConnection OpenDBConnection(string completeServerInstanceName, string databaseName)
        {
            SqlConnection dbConn = new SqlConnection(BuildConnectionString(completeServerInstanceName, databaseName));
            try
            {
                dbConn.Open();
                return dbConn;
            }
            catch
            {
                dbConn.Close();
                dbConn.Dispose();
                throw;
            }
        }

        private static string BuildConnectionString(string completeServerInstanceName, string databaseName)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.ApplicationName = SharedResources.BackupServiceDisplayName;
            builder.DataSource = completeServerInstanceName;

            //automatically set to true for a non-SQL Auth SQL Server connection
            builder.IntegratedSecurity = true;

            //While this will improve performance, backup and restore sessions are driven
            //by low level specifications (such as messaging protocol), so do not want these
            //aspects to be potentially influenced by ADO internals (best assumptions about most 
            //optimized values).
            builder.Pooling = false;

            builder.PacketSize = 1024;

            //using the default (master), meaning the current database context,
            //on the server-side SQL Server session
            if (databaseName != null)
            {
                builder.InitialCatalog = databaseName;
            }

            return builder.ToString();
        }
    }
}
