// Stand-in for SQL Server Compact's SqlCeCommand and SqlCeDataAdapter: the SQL is handed to SQLite after the
// few SQL Server Compact forms SQLite lacks are rewritten (IDENTITY columns, @@IDENTITY, DROP INDEX table.index).
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : IDisposable
    {
        internal readonly SqliteCommand Inner;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            Inner = new SqliteCommand(Translate(commandText), connection.Inner);
        }

        public string CommandText
        {
            get { return Inner.CommandText; }
        }

        public SqlCeParameterCollection Parameters
        {
            get { return new SqlCeParameterCollection(Inner); }
        }

        public int ExecuteNonQuery()
        {
            return Inner.ExecuteNonQuery();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }

        internal static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\bint\s+PRIMARY\s+KEY\s+IDENTITY(\s*\(\s*\d+\s*,\s*\d+\s*\))?", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bDROP\s+INDEX\s+(\[[^\]]*\]|\w+)\.", "DROP INDEX ", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"@@IDENTITY", "last_insert_rowid()", RegexOptions.IgnoreCase);
        }
    }

    public sealed class SqlCeParameterCollection
    {
        private readonly SqliteCommand m_command;

        internal SqlCeParameterCollection(SqliteCommand command)
        {
            m_command = command;
        }

        public void AddWithValue(string parameterName, object value)
        {
            m_command.Parameters.AddWithValue(parameterName, value ?? DBNull.Value);
        }
    }

    public sealed class SqlCeDataAdapter : IDisposable
    {
        private readonly SqliteDataAdapter m_inner;

        public SqlCeDataAdapter(SqlCeCommand selectCommand)
        {
            m_inner = new SqliteDataAdapter(selectCommand.Inner);
        }

        public int Fill(DataTable table)
        {
            return m_inner.Fill(table);
        }

        /// <summary>Fills one page: maxRecords rows from row startRecord on.</summary>
        public int Fill(int startRecord, int maxRecords, DataTable table)
        {
            return m_inner.Fill(startRecord, maxRecords, table);
        }

        public void Dispose()
        {
            m_inner.Dispose();
        }
    }
}
