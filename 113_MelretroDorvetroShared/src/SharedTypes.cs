// Shared types the services, the console and the shared layer use;
// written from their callers, with only the members they call.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared
{
    /// <summary>Base of every PB* wrapper list: a list kept in order of insertion.</summary>
    [Serializable]
    public class PBIndexedList<T> : IEnumerable<T>
    {
        protected readonly List<T> List;

        public PBIndexedList() { List = new List<T>(); }

        public PBIndexedList(int count) { List = new List<T>(count); }

        public T this[int index] { get { return List[index]; } }

        /// <summary>The first item that matches; a KeyNotFoundException with the message when none does.</summary>
        protected T Find(Predicate<T> match, string notFoundMessage)
        {
            int index = List.FindIndex(match);
            if (index < 0)
            {
                throw new KeyNotFoundException(notFoundMessage);
            }
            return List[index];
        }

        public int Count { get { return List.Count; } }

        public virtual void Add(T item) { List.Add(item); }

        public void Insert(int index, T item) { List.Insert(index, item); }

        public virtual bool Remove(T item) { return List.Remove(item); }

        public virtual void RemoveAt(int index) { List.RemoveAt(index); }

        public virtual void Clear() { List.Clear(); }

        public IEnumerator<T> GetEnumerator() { return List.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>What a backup set tells about where it lies.</summary>
    public interface IBackupSetInfo
    {
        string BackupSetDirectoryName { get; }

        string BackupSetDirectory { get; }
    }

    /// <summary>Decides which entries a cache keeps.</summary>
    public interface IRetainPolicy<K, T>
    {
        /// <summary>Called after <paramref name="newValue"/> joined <paramref name="collection"/>; returns the key to drop.</summary>
        K Apply(K newValue, T collection);

        void Reset();
    }

    /// <summary>What a SQL connection needs.</summary>
    public interface ISqlConnectionDataProvider
    {
        string EncryptedSqlConnection { get; }

        string SqlInstanceName { get; }
    }

    /// <summary>One SQL backup medium.</summary>
    public interface ISqlDatabaseBackup
    {
    }

    [Serializable]
    public class BackupSetList<T> : List<T> where T : BackupSet
    {
        public BackupSetList() { }
        public BackupSetList(int count) : base(count) { }

        public bool ContainsKey(Guid backupSetGuid)
        {
            return Exists(backupSet => backupSet.BackupSetGuid == backupSetGuid);
        }

        /// <summary>The backup set with this guid.</summary>
        public T this[Guid backupSetGuid]
        {
            get
            {
                foreach (T backupSet in this)
                    if (backupSet.BackupSetGuid == backupSetGuid)
                        return backupSet;
                throw new KeyNotFoundException(backupSetGuid.ToString());
            }
        }
    }

    /// <summary>SQL Server's backup type numbers, as RESTORE HEADERONLY reports them in BackupType.</summary>
    public enum BackupsetType : byte
    {
        FULL = 1,
        LOG = 2,
        DIFF = 5
    }

    /// <summary>Reads and writes dates the way SQL Server's style 102 (yyyy.mm.dd) and its text output need.</summary>
    public sealed class ParseDateTimeCulture
    {
        public static readonly ParseDateTimeCulture Instance = new ParseDateTimeCulture();

        private ParseDateTimeCulture() { }

        /// <summary>A date in the current culture's text, rewritten as yyyy.MM.dd HH:mm:ss.</summary>
        public string convertCultureDefault(string date)
        {
            return parseDateTimeCulture(date).ToString("yyyy.MM.dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Date text in the current or the invariant culture.</summary>
        public DateTime parseDateTimeCulture(string date)
        {
            DateTime result;
            if (DateTime.TryParse(date, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out result))
                return result;
            return DateTime.Parse(date, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    [Serializable]
    public class BackupEscalationInfo
    {
        public BackupEscalationInfo(BackupEscalationReason reason, string message)
        {
            EscalationReason = reason;
            EscalationReasonMessage = message;
        }

        public BackupEscalationReason EscalationReason { get; set; }

        public string EscalationReasonMessage { get; set; }
    }
}

namespace Melretro.Dorvetro.Shared.Service.Management
{
    /// <summary>A backup service the management service knows: where it runs, for which farm, in which order it is tried.</summary>
    [Serializable]
    public class BackupServer
    {
        public int Id { get; set; }
        public string ServerName { get; set; }
        public Guid FarmId { get; set; }
        /// <summary>1 for the primary backup service of its farm.</summary>
        public int ServiceOrder { get; set; }
        public string BackupSetRoot { get; set; }
        public Uri BackupServiceEndpoint { get; set; }
    }

    /// <summary>The management service's settings, kept in its application configuration file.</summary>
    [Serializable]
    public class ManagementServiceConfig : ServiceConfig
    {
        private static ManagementServiceConfig instance;

        /// <summary>The settings of this process, read once from its configuration file.</summary>
        public static ManagementServiceConfig Instance
        {
            get
            {
                if (instance == null)
                {
                    var config = new ManagementServiceConfig();
                    config.ReadValues(System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None));
                    instance = config;
                }
                return instance;
            }
        }

        public int HeartbeatIntervalInSeconds { get; set; } = SharedConstants.HeartbeatIntervalDefault;

        /// <summary>Whether usage telemetry is sent (appSetting TelemetryOptIn).</summary>
        public bool TelemetryOptIn { get; set; }

        /// <summary>Where new backup sets go unless a backup server names its own root.</summary>
        public string BackupSetFolderLocation { get; set; }

        public override void ReadValues(System.Configuration.Configuration config)
        {
            base.ReadValues(config);
            int seconds;
            var setting = config.AppSettings.Settings[SharedConstants.AppSettings_HeartbeatInterval];
            if (setting != null && int.TryParse(setting.Value, out seconds) && seconds > 0)
                HeartbeatIntervalInSeconds = seconds;
            bool optIn;
            setting = config.AppSettings.Settings[SharedConstants.AppSettings_TelemetryOptIn];
            TelemetryOptIn = setting != null && bool.TryParse(setting.Value, out optIn) && optIn;
        }

        public override void WriteValues()
        {
            var config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
            WriteValues(config);
            config.Save(System.Configuration.ConfigurationSaveMode.Modified);
        }

        public new void WriteValues(System.Configuration.Configuration config)
        {
            foreach (var key in new[] { "debug", "prevalenceFlushAfterCommand", "sqlQueryTimeout", "managementServiceTcpPort", "backupServiceTcpPort", SharedConstants.AppSettings_HeartbeatInterval })
                config.AppSettings.Settings.Remove(key);
            base.WriteValues(config);
            config.AppSettings.Settings.Add(SharedConstants.AppSettings_HeartbeatInterval, HeartbeatIntervalInSeconds.ToString());
        }
    }

    [Serializable]
    public class OperationToDelete
    {
    }

    [Serializable]
    public class FarmValidationResult
    {
    }
}

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    using Melretro.IO;
    using Melretro.Dorvetro.Shared.Service.Management;

    /// <summary>A backup service's settings, kept in its application configuration file.</summary>
    [Serializable]
    public partial class BackupServiceConfig : ServiceConfig
    {
        public override void WriteValues()
        {
            var config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
            foreach (var key in new[] { "debug", "prevalenceFlushAfterCommand", "sqlQueryTimeout", "managementServiceTcpPort", "backupServiceTcpPort" })
                config.AppSettings.Settings.Remove(key);
            WriteValues(config);
            config.Save(System.Configuration.ConfigurationSaveMode.Modified);
        }
    }

    /// <summary>
    /// One operation a backup service runs for a request: what the request asked for, where its backup set
    /// lies, and which management service to report to.
    /// </summary>
    [Serializable]
    public abstract partial class OperationConfig
    {
        protected OperationConfig(RequestConfigBase requestConfig)
        {
            OperationGuid = Guid.NewGuid();
            OperationBackupSetGuid = OperationGuid;
            RequestGuid = requestConfig.RequestGuid;
            RequestExecutionGuid = requestConfig.RequestExecutionGuid;
            RequestBackupSetGuid = requestConfig.RequestBackupSetGuid;
            RequestBackupSetRoot = requestConfig.RequestBackupSetRoot;
            RequestType = requestConfig.RequestType;
            OperationType = requestConfig.OperationType;
            RequestSource = requestConfig.RequestSource;
            Username = requestConfig.Username;
            IsAdhoc = requestConfig.IsAdhoc;
            StorageOptions = requestConfig.StorageOptions;
            CompressionLevel = requestConfig.CompressionLevel;
            EncryptionType = requestConfig.EncryptionType;
            PrivateKey = requestConfig.PrivateKey;
            FarmId = requestConfig.FarmId;
            StatusCode = OperationStatusCode.Initialized;
            BackupSetDirectoryName = string.Format("{0:yyyyMMddHHmmss}_{1}", DateTime.UtcNow, OperationGuid);
        }

        protected OperationConfig(RequestConfigBase requestConfig, string managementServiceName, int managementServiceTcpPort)
            : this(requestConfig)
        {
            ManagementServiceName = managementServiceName;
            ManagementServiceTcpPort = managementServiceTcpPort;
        }

        /// <summary>A dependent operation: a new operation of the same request, with the same settings.</summary>
        protected OperationConfig(OperationConfig operationConfig)
        {
            foreach (var property in typeof(OperationConfig).GetProperties())
                if (property.CanWrite)
                    property.SetValue(this, property.GetValue(operationConfig, null), null);
            OperationGuid = Guid.NewGuid();
            OperationBackupSetGuid = OperationGuid;
            StatusCode = OperationStatusCode.Initialized;
        }

        public Guid OperationGuid { get; set; }
        public Guid OperationBackupSetGuid { get; set; }
        public Guid RequestGuid { get; set; }
        public Guid RequestExecutionGuid { get; set; }
        public Guid RequestBackupSetGuid { get; set; }
        public string RequestBackupSetRoot { get; set; }
        public string BackupSetDirectoryName { get; set; }
        public string BackupServerName { get; set; }
        public RequestType RequestType { get; set; }
        public OperationType OperationType { get; set; }
        public RequestSourceType RequestSource { get; set; }
        public string Username { get; set; }
        public bool IsAdhoc { get; set; }
        public StorageOptions StorageOptions { get; set; }
        public CompressionLevel CompressionLevel { get; set; }
        public EncryptionType EncryptionType { get; set; }
        public string PrivateKey { get; set; }
        public Guid FarmId { get; set; }
        public string ManagementServiceName { get; set; }
        public int ManagementServiceTcpPort { get; set; }
        public OperationStatusCode StatusCode { get; set; }
        /// <summary>When the backup service started the operation (UTC); null while it waits.</summary>
        public DateTime? StartDate { get; set; }

        /// <summary>The backup set's folder: the request's root joined with this operation's folder name.</summary>
        public string BackupSetDirectory
        {
            get { return System.IO.Path.Combine(RequestBackupSetRoot ?? string.Empty, BackupSetDirectoryName ?? string.Empty); }
        }

        /// <summary>Whether the service must run this operation alone.</summary>
        public virtual bool NeedsExclusiveExecution { get { return false; } }

        /// <summary>Operations of other requests may run side by side; operations of the same request may not.</summary>
        public virtual bool CanBeExecutedInParallel(OperationConfig anotherOp)
        {
            return anotherOp == null || anotherOp.RequestGuid != RequestGuid;
        }
    }
}
