/*
 * Sends repeated heartbeat pulses to one management service on its own thread. The first pulse
 * goes out at once; after that it waits for the configured interval, or until HintSender fires,
 * and stops when the shared stop event is set. Each pulse sends the host name, port, time-zone
 * offset, capabilities, server identifiers, farm id, version and selected settings. A returned
 * configuration is passed to BackupService.SyncIntervalValues, and the call's outcome updates
 * IsLicensed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Melretro.Dorvetro.Service.Backup;
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Management;

namespace Melretro.Dorvetro.Service.Backup
{
    /// <summary>Provides functionality to send heartbeat pulses to management services.</summary>
    public sealed class HeartbeatSender
    {
        #region Members

        /// <summary>
        /// Assigned by the factory; HeartbeatManager starts it.
        /// </summary>
        private Thread senderThread;

        private readonly ManualResetEvent stopHandle;
        /// <summary>
        /// An auto-reset event, so each HintSender call wakes the loop for exactly one extra pulse.
        /// </summary>
        private readonly AutoResetEvent heartbeatHandle = new AutoResetEvent(false);

        internal readonly ManagementServiceInfo managementServiceInfo;

        /// <summary>
        /// True after a successful pulse and false after a LicensingException. Any other failure
        /// leaves it unchanged.
        /// </summary>
        private bool isLicensed;
        #endregion

        #region Constructors

        internal HeartbeatSender(ManagementServiceInfo info, ManualResetEvent stopHandle)
        {
            managementServiceInfo = info;
            this.stopHandle = stopHandle;
        }

        #endregion

        #region Properties

        public Thread SenderThread
        {
            get { return senderThread; }
            set { senderThread = value; }
        }

        internal ManagementServiceInfo ManagementServiceInfo
        {
            get { return managementServiceInfo; }
        }

        internal bool IsLicensed
        {
            get { return isLicensed; }
        }
        #endregion

        #region Methods
        public void HintSender()
        {
            heartbeatHandle.Set();
        }

        /// <summary>
        /// Collects the current settings into a fresh dictionary for each heartbeat. It reads
        /// ServiceConfig again each time, so values applied since the last pulse are included.
        /// </summary>
        Dictionary<string, string> GetPersistentServiceProperties()
        {
            // add settings to the dictionary
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary["soaTimeoutSeconds"] = BackupServer.Instance.ServiceConfig.SoaTimeout.ToString();
            dictionary["sqlQueryTimeout"] = BackupServer.Instance.ServiceConfig.SqlQueryTimeout.ToString();
            dictionary["managementServiceTcpPort"] = managementServiceInfo.TcpPort.ToString();
            dictionary["backupServiceTcpPort"] = BackupServer.Instance.ServiceConfig.BackupServiceTcpPort.ToString();
            dictionary["backupServiceVolumeExposureFolder"] = BackupServer.Instance.ServiceConfig.TemporalFolder;
            dictionary["vssTimeoutInSeconds"] = BackupServer.Instance.ServiceConfig.VssTimeoutInSeconds.ToString();
            return dictionary;
        }

        /// <summary>
        /// WaitAny returns 0 only when stopHandle is signalled, which ends the loop. A hint returns
        /// 1 and a timeout returns WaitTimeout, and both send a pulse.
        /// </summary>
        public void Start()
        {
            // Starting at zero makes the first pulse go out at once. Later waits use
            // HeartbeatInterval, for example 60 seconds between pulses.
            int timeout = 0;
            WaitHandle[] handles = { stopHandle, heartbeatHandle };
            while (WaitHandle.WaitAny(handles, TimeSpan.FromSeconds(timeout), false) != 0)
            {
                timeout = BackupServer.Instance.ServiceConfig.HeartbeatInterval;

                Logger.Instance.Verbose("HeartbeatBasicDataSender was entered");

                try
                {
                    TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
                    // Only the Hours part is sent, so an offset of +05:30 is reported as 5.
                    int offsetInHours = offset.Hours;

                    ManagementServiceHeartbeatInfo managementServiceHeartbeatInfo = new ManagementServiceHeartbeatInfo(Environment.MachineName, BackupServer.Instance.ServiceConfig.BackupServiceTcpPort, offsetInHours, managementServiceInfo.Capabilities, ServerIdentifierManager.Instance.GetServerIdentifiers(), BackupServer.Instance.FarmId, BackupServer.ServiceCurrentVersion.ToString());
                    // The management service contract (PBShared) carries no default settings with a heartbeat:
                    // managementServiceHeartbeatInfo.DefaultServiceConfig = GetPersistentServiceProperties();
                    // Send heartbeat pulse
                    RefreshIntervals serviceConfiguration = managementServiceInfo.ManagementService.BackupServiceHeartbeat(managementServiceHeartbeatInfo);
                    if (serviceConfiguration != null)
                    {
                        // update parameters from the management service
                        BackupService.Instance.SyncIntervalValues(serviceConfiguration);
                    }

                    // Any successful pulse marks the service as licensed.
                    isLicensed = true;
                }
                catch (LicensingException licenseEx)
                {
                    Logger.Instance.Warn(licenseEx);
                    isLicensed = false;
                }
                catch (Exception ex)
                {
                    // The logged value is the interval until the next attempt, because timeout was
                    // already updated earlier in this pass.
                    Logger.Instance.Warn(string.Format(LocalizedStrings.Exception_CannotHeartbeatToManagementService, managementServiceInfo.Name, timeout), ex);
                }
                Logger.Instance.Verbose("HeartbeatBasicDataSender was executed");
            }
        }

        #endregion
    }
}
