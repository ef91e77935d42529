// Stand-in for SQL Server Compact's SqlCeConnection: a connection to a SQLite file (Mono.Data.Sqlite).
// "Data Source=<file>" is kept; a Password is accepted but the file is not encrypted.
using System;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Inner;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
            DataSource = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];
            Inner = new SqliteConnection("Data Source=" + DataSource + ";Version=3;");
        }

        public string ConnectionString { get; private set; }
        public string DataSource { get; private set; }

        public string Database
        {
            get { return DataSource; }
        }

        public ConnectionState State
        {
            get { return Inner.State; }
        }

        public void Open()
        {
            Inner.Open();
        }

        public void Close()
        {
            Inner.Close();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }
}
