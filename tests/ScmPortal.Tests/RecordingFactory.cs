using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace ScmPortal.Tests
{
    /// <summary>An ADO.NET provider standing in for SQL Server: it keeps each command the data layer runs (as SqlParameters)
    /// and answers with the tables queued by the test (an exception queued is thrown). Stored procedures' parameter names come from Procedures.</summary>
    public sealed class RecordingFactory : DbProviderFactory
    {
        public static readonly RecordingFactory Instance = new RecordingFactory();
        public static readonly Dictionary<string, string[]> Procedures = new Dictionary<string, string[]>();
        public static readonly List<DbCommand> Executed = new List<DbCommand>();
        public static readonly Queue<object> Results = new Queue<object>();

        public static void Reset(params object[] results)
        {
            Executed.Clear();
            Results.Clear();
            foreach (var result in results) Results.Enqueue(result);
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
            foreach (var name in RecordingFactory.Procedures[command.CommandText]) command.Parameters.Add(new SqlParameter(name, null));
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
        public override string Database => "Scm";
        public override string DataSource => "127.0.0.1";
        public override string ServerVersion => "0";
        public override ConnectionState State => _state;
        public override void Open() => _state = ConnectionState.Open;
        public override void Close() => _state = ConnectionState.Closed;
        public override void ChangeDatabase(string databaseName) { }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => new RecordingTransaction(this, isolationLevel);
        protected override DbCommand CreateDbCommand() => new RecordingCommand { Connection = this };
    }

    /// <summary>A transaction on the recording connection: the commands are recorded as they run; commit and rollback end it.</summary>
    public sealed class RecordingTransaction : DbTransaction
    {
        private readonly DbConnection _connection;
        private readonly IsolationLevel _isolationLevel;
        public RecordingTransaction(DbConnection connection, IsolationLevel isolationLevel) { _connection = connection; _isolationLevel = isolationLevel; }
        public override IsolationLevel IsolationLevel => _isolationLevel;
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
        public object Value(string name) => _parameters[name].Value;
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqlParameter();

        private object Next()
        {
            if (Connection?.State != ConnectionState.Open) throw new InvalidOperationException("The connection is not open.");
            RecordingFactory.Executed.Add(this);
            var result = RecordingFactory.Results.Count > 0 ? RecordingFactory.Results.Dequeue() : SettingsOf(Connection.ConnectionString);
            return result is Exception failure ? throw failure : result;
        }

        /// <summary>A site hosted for a test (another process) names its Settings table's rows in its connection string.</summary>
        private object SettingsOf(string connectionString)
        {
            var settings = connectionString.Split(';').Select(s => s.Split(new[] { '=' }, 2)).ToList();
            if (CommandText != "proc_GetSettings" || !settings.Any(s => s[0] == "Mode")) return null;
            var table = new DataTable();
            foreach (var column in new[] { "SettingID", "KeyName", "KeyValue", "Remarks" }) table.Columns.Add(column);
            foreach (var setting in settings) table.Rows.Add(table.Rows.Count + 1, setting[0], setting[1], "");
            return table;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var result = Next();
            return new DataTableReader(result as DataTable[] ?? new[] { result as DataTable ?? new DataTable() });
        }

        public override int ExecuteNonQuery() { Next(); return 1; }
        public override object ExecuteScalar() => Next();
    }
}
