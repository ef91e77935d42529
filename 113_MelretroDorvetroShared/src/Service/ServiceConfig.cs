/*
 * Holds settings shared by the backup and management services and moves them to and from the
 * appSettings section of a .NET configuration file. ReadValues lays any non-empty settings over
 * the constructor defaults. WriteValues(Configuration) adds them back as key/value pairs. Both
 * call VerifyParamsAreValid as a hook for subclasses. Subclasses supply the parameterless
 * WriteValues and can use CopyTo to fill another instance.
 */
using System;
using System.Configuration;

namespace Melretro.Dorvetro.Shared.Service
{
    [Serializable]
    public abstract class ServiceConfig
    {
        private bool prevalenceFlushAfterCommand;
        /// <summary>
        /// Neither ReadValues nor WriteValues touches this value. It is set only through the
        /// property or by CopyTo.
        /// </summary>
        private string statusCacheDir;
        private int backupServiceTcpPort;
        private int managementServiceTcpPort;
        private bool debug;
        private int sqlQueryTimeout;

        public abstract void WriteValues();

        public bool PrevalenceFlushAfterCommand
        {
            get { return prevalenceFlushAfterCommand; }
            set { prevalenceFlushAfterCommand = value; }
        }

        public string StatusCacheDir
        {
            get { return statusCacheDir; }
            set { statusCacheDir = value; }
        }

        public int BackupServiceTcpPort
        {
            get { return backupServiceTcpPort; }
            set { backupServiceTcpPort = value; }
        }

        public int ManagementServiceTcpPort
        {
            get { return managementServiceTcpPort; }
            set { managementServiceTcpPort = value; }
        }

        public bool Debug
        {
            get { return debug; }
            set { debug = value; }
        }

        public int SqlQueryTimeout
        {
            get { return sqlQueryTimeout; }
            set { sqlQueryTimeout = value; }
        }

        /// <summary>
        /// Ports default to 7485 for backup and 7484 for management. sqlQueryTimeout stays 0 until
        /// ReadValues sets it.
        /// </summary>
        protected ServiceConfig()
        {
            prevalenceFlushAfterCommand = false;
            backupServiceTcpPort = SharedConstants.BackupServiceTcpPortDefault;
            managementServiceTcpPort = SharedConstants.ManagementServiceTcpPortDefault;
        }

        public virtual void ReadValues(Configuration config)
        {
            // One try covers all settings in order. A bad value, for example "yes" for debug,
            // makes bool.Parse throw: the flush flag read before it keeps its new value, while the
            // query timeout and both ports keep their previous values.
            try
            {
                var configurationElement = config.AppSettings.Settings;

                var prevalenceFlushSetting = configurationElement["prevalenceFlushAfterCommand"].GetValueOrNull();
                if (!string.IsNullOrEmpty(prevalenceFlushSetting))
                    PrevalenceFlushAfterCommand = bool.Parse(prevalenceFlushSetting);

                var debugSetting = configurationElement["debug"].GetValueOrNull();
                if (!string.IsNullOrEmpty(debugSetting))
                    debug = bool.Parse(debugSetting);

                var sqlQueryTimeoutSetting = configurationElement["sqlQueryTimeout"].GetValueOrNull();
                // A missing or empty setting gives 60. The other settings keep their current value
                // when absent.
                if (!string.IsNullOrEmpty(sqlQueryTimeoutSetting))
                    sqlQueryTimeout = int.Parse(sqlQueryTimeoutSetting); 
                else
                    sqlQueryTimeout = SharedConstants.SqlQueryTimeoutDefault; // default value

                var managementServicePortSetting = configurationElement["managementServiceTcpPort"].GetValueOrNull();
                if (!string.IsNullOrEmpty(managementServicePortSetting))
                    managementServiceTcpPort = int.Parse(managementServicePortSetting);

                var backupServicePortSetting = configurationElement["backupServiceTcpPort"].GetValueOrNull();
                if (!string.IsNullOrEmpty(backupServicePortSetting))
                    backupServiceTcpPort = int.Parse(backupServicePortSetting);
            }
            catch (Exception e)
            {
                // The error is logged at debug level and not rethrown, and validation still runs
                // below.
                Logger.Instance.Debug(SharedResources.Exception_BackupServiceConfig_UsingDefaultValues, e);
            }

            VerifyParamsAreValid();
        }

        protected void WriteValues(Configuration config)
        {
            // Validation comes first so that a hook that throws stops the write before any key is
            // added.
            VerifyParamsAreValid();

            // bool values are written as "True" or "False", which bool.Parse in ReadValues
            // accepts.
            config.AppSettings.Settings.Add("debug", debug.ToString());
            config.AppSettings.Settings.Add("prevalenceFlushAfterCommand", prevalenceFlushAfterCommand.ToString());
            config.AppSettings.Settings.Add("sqlQueryTimeout", sqlQueryTimeout.ToString());
            config.AppSettings.Settings.Add("managementServiceTcpPort", managementServiceTcpPort.ToString());
            config.AppSettings.Settings.Add("backupServiceTcpPort", backupServiceTcpPort.ToString());
        }

        /// <summary>
        /// Copies the flush flag, status cache directory and both ports onto the target and returns
        /// it. A null target throws ArgumentNullException.
        /// </summary>
        protected ServiceConfig CopyTo(ServiceConfig config)
        {
            if (null == config)
                throw new ArgumentNullException("config");

            config.prevalenceFlushAfterCommand = this.prevalenceFlushAfterCommand;
            config.statusCacheDir = this.statusCacheDir;
            config.backupServiceTcpPort = this.backupServiceTcpPort;
            config.managementServiceTcpPort = this.managementServiceTcpPort;

            return config;
        }

        /// <summary>
        /// Empty by default. Because ReadValues calls it after assigning values, an override that
        /// throws there ends ReadValues with those values already set.
        /// </summary>
        protected virtual void VerifyParamsAreValid()
        {}
    }
}
