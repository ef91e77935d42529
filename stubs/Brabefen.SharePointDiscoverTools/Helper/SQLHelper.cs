// Plain stand-in for the farm-discovery library Brabefen.SharePointDiscoverTools (not in this tree, not served): the members the content backup provider (055) calls.
using System;
using System.Data.SqlClient;

namespace Brabefen.SharePointDiscoverTools.Helper
{
    /// <summary>Small SQL Server look-ups of the discovery.</summary>
    public static class SQLHelper
    {
        /// <summary>The NetBIOS name of the machine running the SQL server of the connection string.</summary>
        public static string GetSQLServerPhysicalName(string connectionString)
        {
            var value = ExecuteScalar(connectionString, "SELECT CONVERT(nvarchar(256), SERVERPROPERTY('ComputerNamePhysicalNetBIOS'))");
            return string.IsNullOrEmpty(value) ? GetHostName(new SqlConnectionStringBuilder(connectionString).DataSource) : value;
        }

        /// <summary>Runs a query that returns one value, as a string (null when there is none).</summary>
        public static string ExecuteScalar(string connectionString, string query)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(query, connection))
            {
                connection.Open();
                var value = command.ExecuteScalar();
                return value == null || value is DBNull ? null : value.ToString();
            }
        }

        /// <summary>The host part of a data source: "tcp:host\instance,1433" gives "host".</summary>
        public static string GetHostName(string dataSource)
        {
            if (string.IsNullOrEmpty(dataSource))
            {
                return dataSource;
            }
            var host = dataSource.Trim();
            var colon = host.IndexOf(':');
            if (colon >= 0 && colon < 4)
            {
                host = host.Substring(colon + 1);
            }
            var end = host.IndexOfAny(new[] { '\\', ',' });
            if (end >= 0)
            {
                host = host.Substring(0, end);
            }
            return host == "." || host.Equals("(local)", StringComparison.OrdinalIgnoreCase) ? Environment.MachineName : host;
        }
    }
}
