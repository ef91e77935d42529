using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace SupportService.Tests
{
    /// <summary>An ADO.NET provider standing in for SQL Server (as tests/ScmPortal.Tests/RecordingFactory.cs): it keeps each stored
    /// procedure the data layer runs with its parameter values, and answers from what the test gives per procedure. The number of
    /// parameters of a procedure (what SQL Server would report) comes from Procedures; an unknown procedure fails and is listed in Unknown.</summary>
    public sealed class RecordingFactory : DbProviderFactory
    {
        public static readonly RecordingFactory Instance = new RecordingFactory();
        public static readonly ConcurrentDictionary<string, int> Procedures = new ConcurrentDictionary<string, int>();
        public static readonly ConcurrentDictionary<string, Func<object[], object>> Answers = new ConcurrentDictionary<string, Func<object[], object>>();
        public static readonly ConcurrentQueue<KeyValuePair<string, object[]>> Calls = new ConcurrentQueue<KeyValuePair<string, object[]>>();
        public static readonly ConcurrentQueue<string> Unknown = new ConcurrentQueue<string>();

        public static void Reset()
        {
            Answers.Clear();
            while (Calls.TryDequeue(out _)) { }
            while (Unknown.TryDequeue(out _)) { }
        }

        public static object[][] Of(string procedure) => Calls.Where(c => c.Key == procedure).Select(c => c.Value).ToArray();

        public static DataTable Table(string columns, params object[][] rows)
        {
            var table = new DataTable();
            var names = columns.Split(',');
            for (int i = 0; i < names.Length; i++) table.Columns.Add(names[i], rows.Select(r => r[i]?.GetType()).FirstOrDefault(t => t != null) ?? typeof(string));
            foreach (var row in rows) table.Rows.Add(row);
            return table;
        }

        public override DbConnection CreateConnection() => new RecordingConnection();
        public override DbCommand CreateCommand() => new RecordingCommand();
        public override DbParameter CreateParameter() => new SqlParameter();
        public override DbCommandBuilder CreateCommandBuilder() => new RecordingCommandBuilder();
    }

    public sealed class RecordingCommandBuilder : DbCommandBuilder
    {
        public static void DeriveParameters(RecordingCommand command)
        {
            if (!RecordingFactory.Procedures.TryGetValue(command.CommandText, out var count))
            {
                RecordingFactory.Unknown.Enqueue(command.CommandText);
                throw new InvalidOperationException("Unknown stored procedure " + command.CommandText);
            }
            for (int i = 1; i <= count; i++) command.Parameters.Add(new SqlParameter("@p" + i, null));
        }

        protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause) { }
        protected override string GetParameterName(int parameterOrdinal) => "@p" + parameterOrdinal;
        protected override string GetParameterName(string parameterName) => "@" + parameterName;
        protected override string GetParameterPlaceholder(int parameterOrdinal) => "@p" + parameterOrdinal;
        protected override void SetRowUpdatingHandler(DbDataAdapter adapter) { }
    }

    public sealed class RecordingConnection : DbConnection
    {
        private ConnectionState _state = ConnectionState.Closed;
        public override string ConnectionString { get; set; }
        public override string Database => "ContentAnalysis";
        public override string DataSource => "127.0.0.1";
        public override string ServerVersion => "0";
        public override ConnectionState State => _state;
        public override void Open() => _state = ConnectionState.Open;
        public override void Close() => _state = ConnectionState.Closed;
        public override void ChangeDatabase(string databaseName) { }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => new RecordingTransaction(this);
        protected override DbCommand CreateDbCommand() => new RecordingCommand { Connection = this };
    }

    public sealed class RecordingTransaction : DbTransaction
    {
        private readonly DbConnection _connection;
        public RecordingTransaction(DbConnection connection) { _connection = connection; }
        public override IsolationLevel IsolationLevel => IsolationLevel.ReadCommitted;
        protected override DbConnection DbConnection => _connection;
        public override void Commit() { }
        public override void Rollback() { }
    }

    public sealed class RecordingCommand : DbCommand
    {
        private readonly SqlParameterCollection _parameters = new SqlCommand().Parameters;
        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => _parameters;
        protected override DbTransaction DbTransaction { get; set; }
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqlParameter();

        private object Next()
        {
            if (Connection?.State != ConnectionState.Open) throw new InvalidOperationException("The connection is not open.");
            var values = _parameters.Cast<SqlParameter>().Select(p => p.Value == DBNull.Value ? null : p.Value is DataTable t ? t.Copy() : p.Value).ToArray();
            RecordingFactory.Calls.Enqueue(new KeyValuePair<string, object[]>(CommandText, values));
            return RecordingFactory.Answers.TryGetValue(CommandText, out var answer) ? answer(values) : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new DataTableReader(Next() as DataTable ?? new DataTable());
        public override int ExecuteNonQuery() { Next(); return 1; }
        public override object ExecuteScalar() => Next();
    }
}
