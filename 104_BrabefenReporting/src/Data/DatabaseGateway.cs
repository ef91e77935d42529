using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;

namespace Brabefen.Reporting.Data
{
    /// <summary>The report database's file and SQL calls; values always go in as parameters.</summary>
    internal static class DatabaseGateway
    {
        public static SqlCeConnection CreateDatabase(string databaseFile)
        {
            return CreateDatabase(databaseFile, null, false);
        }

        public static SqlCeConnection CreateDatabase(string databaseFile, string password)
        {
            return CreateDatabase(databaseFile, password, false);
        }

        /// <summary>A connection to the file, which is made (or, with overwrite, remade) empty when needed.</summary>
        public static SqlCeConnection CreateDatabase(string databaseFile, string password, bool overwrite)
        {
            string connectionString = "Data Source=" + databaseFile + (string.IsNullOrEmpty(password) ? "" : ";Password=" + password);
            if (overwrite && File.Exists(databaseFile))
                File.Delete(databaseFile);
            if (!File.Exists(databaseFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databaseFile)));
                using (SqlCeEngine engine = new SqlCeEngine(connectionString))
                    engine.CreateDatabase();
            }
            return new SqlCeConnection(connectionString);
        }

        public static int Execute(SqlCeConnection connection, string commandText, Dictionary<string, object> parameters)
        {
            using (SqlCeCommand command = Command(connection, commandText, parameters))
                return command.ExecuteNonQuery();
        }

        public static DataTable Query(SqlCeConnection connection, string commandText, Dictionary<string, object> parameters)
        {
            bool hasMoreRecords;
            return Query(connection, commandText, parameters, -1, -1, out hasMoreRecords);
        }

        /// <summary>The rows from startRecord on, at most maxRecords of them (all rows when either is negative).</summary>
        public static DataTable Query(SqlCeConnection connection, string commandText, Dictionary<string, object> parameters, int startRecord, int maxRecords, out bool hasMoreRecords)
        {
            DataTable table = new DataTable("Results");
            using (SqlCeCommand command = Command(connection, commandText, parameters))
            using (SqlCeDataAdapter adapter = new SqlCeDataAdapter(command))
            {
                if (startRecord < 0 || maxRecords < 0)
                {
                    adapter.Fill(table);
                    hasMoreRecords = false;
                }
                else
                {
                    adapter.Fill(startRecord, maxRecords + 1, table);
                    hasMoreRecords = table.Rows.Count > maxRecords;
                    if (hasMoreRecords)
                        table.Rows.RemoveAt(maxRecords);
                }
            }
            return table;
        }

        private static SqlCeCommand Command(SqlCeConnection connection, string commandText, Dictionary<string, object> parameters)
        {
            SqlCeCommand command = new SqlCeCommand(commandText, connection);
            if (parameters != null)
                foreach (KeyValuePair<string, object> parameter in parameters)
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
            return command;
        }
    }
}
