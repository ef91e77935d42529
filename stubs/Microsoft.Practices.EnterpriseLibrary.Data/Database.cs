// Stands in for Enterprise Library Data Access: Database, DatabaseFactory, DatabaseProviderFactory and
// Sql.SqlDatabase (GenericDatabase for another provider), with the members 061 and 054 call. Stored-procedure commands take their values by position:
// the procedure's parameters are read from SQL Server (SqlCommandBuilder.DeriveParameters, once per procedure)
// and the values assigned in order, as Enterprise Library does. Without a transaction each call opens its own
// connection; a reader closes it when it is closed. The default database is the connection string named by the
// dataConfiguration section's defaultDatabase, else the last one the application's own configuration file holds.
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public abstract class Database
    {
        private static readonly ConcurrentDictionary<string, DbParameter[]> ParameterCache = new ConcurrentDictionary<string, DbParameter[]>();

        protected Database(string connectionString, DbProviderFactory factory)
        {
            ConnectionString = connectionString;
            DbProviderFactory = factory;
        }

        public string ConnectionString { get; }
        public DbProviderFactory DbProviderFactory { get; }

        public virtual DbConnection CreateConnection()
        {
            var connection = DbProviderFactory.CreateConnection();
            connection.ConnectionString = ConnectionString;
            return connection;
        }

        public virtual DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            var command = DbProviderFactory.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = storedProcedureName;
            return command;
        }

        public virtual DbCommand GetStoredProcCommand(string storedProcedureName, params object[] parameterValues)
        {
            var command = GetStoredProcCommand(storedProcedureName);
            if (parameterValues != null && parameterValues.Length > 0)
            {
                AssignParameters(command, parameterValues);
            }
            return command;
        }

        /// <summary>Reads the procedure's parameters from the server, then sets the values in order.</summary>
        protected virtual void AssignParameters(DbCommand command, object[] parameterValues)
        {
            var parameters = ParameterCache.GetOrAdd(ConnectionString + ":" + command.CommandText, key =>
            {
                using (var connection = CreateConnection())
                using (var discovery = GetStoredProcCommand(command.CommandText))
                {
                    discovery.Connection = connection;
                    connection.Open();
                    DeriveParameters(discovery);
                    return discovery.Parameters.Cast<DbParameter>().Where(p => p.Direction != ParameterDirection.ReturnValue).ToArray();
                }
            });
            if (parameters.Length != parameterValues.Length)
                throw new InvalidOperationException($"The number of parameter values does not match the number of parameters of '{command.CommandText}'.");
            for (int i = 0; i < parameters.Length; i++)
            {
                var parameter = (DbParameter)((ICloneable)parameters[i]).Clone();
                parameter.Value = parameterValues[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
        }

        protected abstract void DeriveParameters(DbCommand discoveryCommand);

        public IDataReader ExecuteReader(string storedProcedureName, params object[] parameterValues) =>
            ExecuteReader(GetStoredProcCommand(storedProcedureName, parameterValues));

        public IDataReader ExecuteReader(DbTransaction transaction, string storedProcedureName, params object[] parameterValues) =>
            ExecuteReader(GetStoredProcCommand(storedProcedureName, parameterValues), transaction);

        public virtual IDataReader ExecuteReader(DbCommand command)
        {
            var connection = CreateConnection();
            try
            {
                connection.Open();
                command.Connection = connection;
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        public virtual IDataReader ExecuteReader(DbCommand command, DbTransaction transaction)
        {
            command.Connection = transaction.Connection;
            command.Transaction = transaction;
            return command.ExecuteReader();
        }

        public int ExecuteNonQuery(string storedProcedureName, params object[] parameterValues)
        {
            using (var command = GetStoredProcCommand(storedProcedureName, parameterValues)) return ExecuteNonQuery(command);
        }

        public int ExecuteNonQuery(DbTransaction transaction, string storedProcedureName, params object[] parameterValues)
        {
            using (var command = GetStoredProcCommand(storedProcedureName, parameterValues)) return ExecuteNonQuery(command, transaction);
        }

        public virtual int ExecuteNonQuery(DbCommand command) => WithConnection(command, c => c.ExecuteNonQuery());

        public virtual int ExecuteNonQuery(DbCommand command, DbTransaction transaction)
        {
            command.Connection = transaction.Connection;
            command.Transaction = transaction;
            return command.ExecuteNonQuery();
        }

        public object ExecuteScalar(string storedProcedureName, params object[] parameterValues)
        {
            using (var command = GetStoredProcCommand(storedProcedureName, parameterValues)) return ExecuteScalar(command);
        }

        public object ExecuteScalar(DbTransaction transaction, string storedProcedureName, params object[] parameterValues)
        {
            using (var command = GetStoredProcCommand(storedProcedureName, parameterValues)) return ExecuteScalar(command, transaction);
        }

        public virtual object ExecuteScalar(DbCommand command) => WithConnection(command, c => c.ExecuteScalar());

        public virtual object ExecuteScalar(DbCommand command, DbTransaction transaction)
        {
            command.Connection = transaction.Connection;
            command.Transaction = transaction;
            return command.ExecuteScalar();
        }

        private T WithConnection<T>(DbCommand command, Func<DbCommand, T> run)
        {
            using (var connection = CreateConnection())
            {
                connection.Open();
                command.Connection = connection;
                return run(command);
            }
        }
    }

    public class DatabaseProviderFactory
    {
        public Database CreateDefault()
        {
            var name = (ConfigurationManager.GetSection("dataConfiguration") as Configuration.DatabaseSettings)?.DefaultDatabase;
            // Mono's System.Web, once touched, answers ConfigurationManager from web configuration: then read the file itself
            var own = ConfigurationManager.ConnectionStrings.Cast<ConnectionStringSettings>().Where(c => c.ElementInformation.IsPresent).ToList();
            if (own.Count == 0 && File.Exists(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile))
                own = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile }, ConfigurationUserLevel.None)
                    .ConnectionStrings.ConnectionStrings.Cast<ConnectionStringSettings>().Where(c => c.ElementInformation.IsPresent).ToList();
            var settings = own.LastOrDefault(c => c.Name == name) ?? own.LastOrDefault()
                ?? throw new InvalidOperationException("No connection string is configured.");
            if (!string.IsNullOrEmpty(settings.ProviderName) && settings.ProviderName != "System.Data.SqlClient")
                return new GenericDatabase(settings.ConnectionString, DbProviderFactories.GetFactory(settings.ProviderName));
            return new Sql.SqlDatabase(settings.ConnectionString);
        }
    }

    /// <summary>A database of another ADO.NET provider (the connection string's providerName); parameters are read by the
    /// provider's command builder, through its static DeriveParameters(command), as SqlCommandBuilder has it.</summary>
    public class GenericDatabase : Database
    {
        public GenericDatabase(string connectionString, DbProviderFactory factory) : base(connectionString, factory) { }

        protected override void DeriveParameters(DbCommand discoveryCommand)
        {
            var method = DbProviderFactory.CreateCommandBuilder()?.GetType().GetMethod("DeriveParameters", new[] { discoveryCommand.GetType() })
                ?? throw new NotSupportedException("The provider cannot derive stored procedure parameters.");
            method.Invoke(null, new object[] { discoveryCommand });
        }
    }

    public static class DatabaseFactory
    {
        private static DatabaseProviderFactory _factory;

        public static void SetDatabaseProviderFactory(DatabaseProviderFactory factory, bool throwIfSet = true)
        {
            if (_factory != null && throwIfSet)
                throw new InvalidOperationException("The database provider factory is already set.");
            _factory = factory;
        }

        public static Database CreateDatabase()
        {
            if (_factory == null)
                throw new InvalidOperationException("The database provider factory has not been set.");
            return _factory.CreateDefault();
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Data.Configuration
{
    /// <summary>The dataConfiguration section: the name of the default connection string.</summary>
    public class DatabaseSettings : ConfigurationSection
    {
        [ConfigurationProperty("defaultDatabase")]
        public string DefaultDatabase => (string)this["defaultDatabase"];
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    public class SqlDatabase : Database
    {
        public SqlDatabase(string connectionString) : base(connectionString, SqlClientFactory.Instance) { }

        protected override void DeriveParameters(System.Data.Common.DbCommand discoveryCommand) =>
            SqlCommandBuilder.DeriveParameters((SqlCommand)discoveryCommand);
    }
}
