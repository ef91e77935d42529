// Stand-in for SQL Server Compact's SqlCeEngine: CreateDatabase makes an empty SQLite file.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string m_file;

        public SqlCeEngine(string connectionString)
        {
            m_file = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];
        }

        public void CreateDatabase()
        {
            if (IO.File.Exists(m_file))
                throw new SqlCeException("The database file already exists: " + m_file);
            SqliteConnection.CreateFile(m_file);
        }

        public void Dispose()
        {
        }
    }

    public class SqlCeException : Data.Common.DbException
    {
        public SqlCeException(string message) : base(message)
        {
        }
    }
}
