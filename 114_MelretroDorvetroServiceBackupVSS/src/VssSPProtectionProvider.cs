/*
 * Adapts the backup service to Volume Shadow Copy for SharePoint through a single shared instance.
 * Start launches a background thread that finds an initialized farm web-front-end management
 * service and makes sure the SPWriterV4 writer is running or registered. Start then grants the
 * writer, search, timer and requestor service accounts the VSS and COM access they need in the
 * registry. Batch operation configs are turned into VSS backup or restore operations.
 * GetVssComponents blocks until the monitor thread has finished its first pass, so callers do not
 * read the component cache before writer registration has been attempted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Melretro.IO;
using Melretro.Dorvetro.Service.Backup.Events;
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Service.Backup.VSS.Backup;
using Melretro.Dorvetro.Service.Backup.VSS.Cache;
using Melretro.Dorvetro.Service.Backup.VSS.Helpers;
using Melretro.Dorvetro.Service.Backup.VSS.Restore;
using Melretro.Dorvetro.Service.Backup.VSS.Service;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Microsoft.Win32;
using ServiceHelper = Melretro.Dorvetro.Shared.Helpers.ServiceHelper;

namespace Melretro.Dorvetro.Service.Backup.VSS
{
    /// <summary>
    /// Service-facing provider: startup, operation factory, PowerShell execution and completion
    /// events, and registry ACL setup for the VSS writer and requestor accounts.
    /// </summary>
    public sealed class VssSPProtectionProvider : ISPProtectionProvider
    {
        /// <summary>
        /// Created once when the type is initialized; the constructor is private, so Instance is
        /// the only object callers can get.
        /// </summary>
        private static readonly VssSPProtectionProvider instance = new VssSPProtectionProvider();

        /// <summary>
        /// Starts unset and is set at the end of every monitor pass, so it stays set from the first
        /// pass onward; GetVssComponents waits on it.
        /// </summary>
        private readonly ManualResetEvent vssWritersReady = new ManualResetEvent(false);

        private readonly IList<string> stoppedServices = new List<string>();

        /// <summary>
        /// Static and null until SetProviderConfiguration runs; Start reads ServiceConfig from it,
        /// so the configuration must be set first or Start throws.
        /// </summary>
        private static SPProtectionProviderConfig providerConfig;

		/// <summary>
		/// Gets the singleton instance of this object.
		/// </summary>
		public static VssSPProtectionProvider Instance { get { return instance; } }

        private VssSPProtectionProvider() {}

        public static SPProtectionProviderConfig ProviderConfig {get { return providerConfig; }}

        internal IList<string> StoppedServices { get { return stoppedServices; } }

        /// <summary>
        /// Order matters here: the monitor thread is started before the registry work so the signal
        /// can be set while this thread is still busy with ACLs and service registration.
        /// </summary>
        public void Start(ManualResetEvent initialStartAttemptedSignal)
        {
            // A background thread, so its endless loop does not keep the process alive at
            // shutdown.
            var monitorSharePointVssWriterThread = new Thread(MonitorSharepointVssWriter)
            {
                Name = "MonitorSharePointVssWriter",
                IsBackground = true,
            };
            // The signal is passed as an object and cast back to ManualResetEvent inside the
            // thread method.
            monitorSharePointVssWriterThread.Start(initialStartAttemptedSignal);
            // Any failure is logged as a warning inside the call, so Start continues even when the
            // VSS registry keys cannot be changed.
            ConfirmVssAccessControl();
            // Reads providerConfig.ServiceConfig, which is why SetProviderConfiguration must have
            // run beforehand.
            Broker.RegisterService<VssBackupService, IVssBackupService>(providerConfig.ServiceConfig.BackupServiceEndpoint);
            // Each call adds another subscription, so calling Start twice would run each requested
            // script twice.
            SPProtectionProviderManager.ExcutePowerShellScript += ExcutePowerShellScritp;
        }

        public List<ThridPartyDBInfo> GetThirdPartyDatabases()
        {
            throw new NotImplementedException();
        }

        public IList<Shared.SPWrappers.Live.LivePBServer> GetThirdPartySQLDatabaseServers()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Polls management services until one is a web front end in the farm and initialized, then
        /// either marks it SharePoint-capable or tries registration once, and leaves the loop. Both
        /// signals are set in finally, even on the pass that breaks out, so waiters are released
        /// after the first attempt whether it found a service, failed or succeeded.
        /// </summary>
        private void MonitorSharepointVssWriter(object initialStartAttemptedSignal)
        {
            // Also the delay used after an exception: a failing pass keeps the previous value, 60
            // seconds on the very first pass.
            int sleepInSeconds = 60;

            while (true)
            {
                try
                {
                    var managementServices = ManagementServiceManager.Instance.GetAllServices();

                    // Takes the first match only; other farm front-end services found on the same
                    // pass get no capability from this loop.
                    var wfeService = managementServices.FirstOrDefault(i => (i.IsWfeServerInFarm && i.IsInitialized));
                    if (wfeService != null)
                    {
                        // A status query that throws counts as not running, which sends control to
                        // the registration path.
                        if (IsSharepointVssWriterRunning())
                        {
                            ManagementServiceManager.Instance.AddCapabilityToService(wfeService.Name, BackupServiceCapability.Sharepoint);
                        }
                        else
                        {
                            // Registration is tried once; if it fails, the loop still exits and
                            // never retries.
                            RegisterSharepointVssWriter(wfeService.Name);
                        }

                        // A break inside try still runs finally, so the events are set before the
                        // thread ends; no sleep follows.
                        break;
                    }
                    
                    // If every service is initialized and none is a farm front end, a quick retry
                    // would not help, so the loop polls slowly; otherwise it polls every 10
                    // seconds while services are still starting.
                    if (managementServices.All(i => i.IsInitialized)) // see if they're all initialized, if so the user might not be farm admin and will never be able to register
                    {
                        sleepInSeconds = 60;
                    }
                    else
                    {
                        sleepInSeconds = 10; // keep trying
                    }
                }
                catch
                {
                    // The exception itself is not logged, only the retry delay, which is whatever
                    // value the last successful pass chose.
                    Logger.Instance.Debug("Error monitoring whether to register SharePoint WSS Writer.  Retrying in " + sleepInSeconds + " seconds.");
                }
                finally
                {
                    // Set on every pass; setting an already set ManualResetEvent has no effect, so
                    // later passes change nothing for waiters.
                    vssWritersReady.Set();
                    ((ManualResetEvent)initialStartAttemptedSignal).Set();
                }

                // Example: with two services, one not yet initialized and neither a farm front
                // end, the next pass runs after 10 seconds.
                Thread.Sleep(TimeSpan.FromSeconds(sleepInSeconds));
            }
        }

        /// <summary>
        /// The capability is added only when registration throws nothing. An
        /// InvalidOperationException is logged at verbose level and any other exception at debug
        /// level, so neither reaches the monitor loop.
        /// </summary>
        public void RegisterSharepointVssWriter(string managementServiceName)
        {
            try
            {
                RegisterSharepointVssWriter();
                ManagementServiceManager.Instance.AddCapabilityToService(managementServiceName, BackupServiceCapability.Sharepoint);
            }
            catch (System.InvalidOperationException ex)
            {
                // The capability is not added on this path.
                Logger.Instance.Verbose("Unable to register SPWriter error: " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug("Failed attempting to register WSS Writer.  " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing unless SPWriterV4 reports Stopped; a running or pending writer is left
        /// alone. Exceptions from the status query or the script reach the caller.
        /// </summary>
        public void RegisterSharepointVssWriter()
        {
            // Uses the configured status timeout from BackupServer, which must already be set up
            // when this runs.
            if (ServiceHelper.GetServiceStatus("SPWriterV4", Environment.MachineName, null, BackupServer.Instance.ServiceConfig.ServiceStatusTimeout) == ServiceControllerStatus.Stopped)
            {
                // A pool of exactly one runspace, disposed with the PowerShell object when the
                // block ends.
                using(var pool = PowerShellHelper.CreateSharePointRunspacePool(1, 1)) {
                using (var ps = PowerShellHelper.CreateNewSharePointPowerShell(pool))
                {    
                    // Runs the SharePoint administration command that registers the writer
                    // service.
                    ps.AddScript("stsadm -o registerwsswriter");
                    // Output lines are read as strings; empty or null lines are dropped so the
                    // debug log holds only real text.
                    var result = ps.Invoke<string>();
                    var sb = new StringBuilder();
                    foreach (var str in result)
                    {
                        if (!string.IsNullOrEmpty(str))
                        {
                            sb.AppendLine(str);
                        }
                    }
                    Logger.Instance.Debug("Registering WSS Writer returned the following output: " + sb);
                }
            }
            }
        }

        /// <summary>
        /// Returns true only for a Running status; any other status, or any exception, gives false.
        /// </summary>
        private static bool IsSharepointVssWriterRunning()
        {
            try
            {
                if (ServiceHelper.GetServiceStatus("SPWriterV4", Environment.MachineName, null, BackupServer.Instance.ServiceConfig.ServiceStatusTimeout) == ServiceControllerStatus.Running)
                {
                    return true;
                }
            }
            catch {}
            return false;
        }

        public void Stop() {}
        
        /// <summary>
        /// The config must actually be an InternalVssOperationConfig; any other type throws
        /// InvalidCastException from the cast.
        /// </summary>
        public OperationStatus CreateStatus(OperationStatusType statusType, OperationConfig operationConfig)
        {
            return VssOperationStatusFactory.Create(statusType, (InternalVssOperationConfig)operationConfig);
        }

        /// <summary>
        /// Wraps the public config in its internal counterpart. A config whose runtime type does
        /// not match its OperationType throws InvalidCastException before any operation is built.
        /// </summary>
        public Operation CreateOperation(OperationConfig operationConfig)
        {
            if (operationConfig.OperationType == OperationType.Backup)
            {
                return new VssBackupOperation(new InternalVssBackupOperationConfig((VssBackupOperationConfig)operationConfig));
            }
            if (operationConfig.OperationType == OperationType.Restore)
            {
                return new VssRestoreOperation(new InternalVssRestoreOperationConfig((VssRestoreOperationConfig)operationConfig));
            }
            // Only Backup and Restore are handled; every other operation type is rejected with
            // PBException.
            throw new PBException("This operation config is not valid for batch operation submission");
        }
        
        /// <summary>
        /// Replaces the static config as a whole; Start and ProviderConfig read whatever the last
        /// call stored.
        /// </summary>
        public void SetProviderConfiguration(BackupServiceConfig serviceConfig, string serviceUsername)
        {
            providerConfig = new SPProtectionProviderConfig {ServiceConfig = serviceConfig, ServiceUsername = serviceUsername};
        }
        
        /// <summary>
        /// Delegates the whole import to VssBackupSetHelper with the same arguments.
        /// </summary>
        public void ImportBackupSet(StorageOptions storageOptions, string backupSetRoot, string subDirectory, string managementServiceName)
        {
            VssBackupSetHelper.ImportBackupSet(storageOptions, backupSetRoot, subDirectory, managementServiceName);
        }
        
        /// <summary>
        /// Handler for the manager's script event. It runs args.Script in a one-runspace SharePoint
        /// pool and reports back through args: Result on success, Exception on failure, never both.
        /// </summary>
        private void ExcutePowerShellScritp(object o, PowerShellScriptArg args)
        {
            try
            {
                var sb = new StringBuilder();
                using (var pool = PowerShellHelper.CreateSharePointRunspacePool(1, 1))
                using (var ps = PowerShellHelper.CreateNewSharePointPowerShell(pool))
                {
                    ps.AddScript(args.Script);
                    // Piping through Out-String turns the script's objects into formatted text, so
                    // ToString below yields readable output and not type names.
                    ps.Commands.AddCommand("Out-String");
                    var result = ps.Invoke();
                    foreach (var psObject in result)
                    {   
                        if (psObject != null)
                        {
                            sb.AppendLine(psObject.ToString());
                        }  
                    }  
                }
                // Set only when the whole run succeeded; on an exception Result keeps whatever
                // value it had before.
                args.Result = sb.ToString();
            }  
            catch(Exception e)
            {
                args.Exception = e;
            }
            finally
            {
                // Set in finally so a thread waiting on CommandExecuted is released even when the
                // script throws.
                args.CommandExecuted.Set();
            }
        }
        
        /// <summary>
        /// Blocks until the monitor thread has completed its first pass; if that thread never
        /// starts, this call waits forever.
        /// </summary>
        public IList<VssComponent> GetVssComponents()
        {
            vssWritersReady.WaitOne();
            return VssCacheManager.Instance.GetVssComponents();
        }
                
        public HostNamedSSLCapabilities CheckHostNamedSCSSLCapabilities(string hostNamedRootSCUrl)
        {
            throw new NotImplementedException();
        }
        
        public event EventHandler<OperationConfigEventArgs> OperationConfigImported;
        
        public event EventHandler<StatusSubmittedEventArgs> StatusSubmitted;

        public event EventHandler<OperationEventArgs> OperationCompleted;

        /// <summary>
        /// Raises OperationCompleted with this provider as sender; with no subscribers nothing
        /// happens.
        /// </summary>
        public void OnOperationCompleted(Operation operation)
        {
            if (OperationCompleted != null) {OperationCompleted(this, new OperationEventArgs(operation));}
        }
        
        /// <summary>
        /// Passes the backup set's assembly version along with the imported config to subscribers.
        /// </summary>
        public void OnOperationConfigImported(OperationConfig operationConfig, Version backupSetAssemblyVersion)
        {
            if (OperationConfigImported != null) {OperationConfigImported(this, new OperationConfigEventArgs(operationConfig, backupSetAssemblyVersion));}
        }
        
        /// <summary>
        /// Carries the management service name so subscribers know where the status belongs.
        /// </summary>
        public void OnStatusSubmitted(OperationStatus status, string managementServiceName)
        {
            if (StatusSubmitted != null) {StatusSubmitted(this, new StatusSubmittedEventArgs(status, managementServiceName));}
        }

		/// <summary>
		/// Opens the VssAccessControl key for writing and the Diag key with rights to change its
		/// ACL, then configures each known SharePoint writer account and finally the backup service
		/// as requestor. Every failure, including a missing key, ends in one warning log and is
		/// never rethrown.
		/// </summary>
		internal void ConfirmVssAccessControl()
		{
			try
			{
				using (var vssAccessControlKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\VSS\VssAccessControl", true))
				{
					// ReadWriteSubTree with ReadKey and ChangePermissions is what
					// SetVssRegistryKeyPermissions needs to read and write this key's access
					// rules.
					using (var vssDiagKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\VSS\Diag", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ReadKey | System.Security.AccessControl.RegistryRights.ChangePermissions))
					{
						// The null checks come after both keys are opened; a using on a null key
						// is allowed, so throwing here still disposes whichever key did open.
						if (vssAccessControlKey == null)
						{
							throw new PBException(String.Format("Registry key {0} does not exist!", @"SYSTEM\CurrentControlSet\services\VSS\VssAccessControl"));
						}
						if (vssDiagKey == null)
						{
							throw new PBException(String.Format("Registry key {0} does not exist!", @"SYSTEM\CurrentControlSet\services\VSS\Diag"));
						}

						// A service that is not installed gives a null key here, and
						// SetVssWriterSecurity then does nothing for it.
						using (var spWriterV4ServiceKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\SPWriterV4"))
						{
							SetVssWriterSecurity(vssAccessControlKey, vssDiagKey, spWriterV4ServiceKey, "SPWriterV4");
						}

						using (var spSearch4ServiceKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\SPSearch4"))
						{
							SetVssWriterSecurity(vssAccessControlKey, vssDiagKey, spSearch4ServiceKey, "SPSearch4");
						}

						using (var oSearch14ServiceKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\OSearch14"))
						{
							SetVssWriterSecurity(vssAccessControlKey, vssDiagKey, oSearch14ServiceKey, "OSearch14");
						}

						using (var oSearch15ServiceKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\OSearch15"))
						{
							SetVssWriterSecurity(vssAccessControlKey, vssDiagKey, oSearch15ServiceKey, "OSearch15");
						}

						using (var oSearch16ServiceKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\OSearch16"))
						{
							SetVssWriterSecurity(vssAccessControlKey, vssDiagKey, oSearch16ServiceKey, "OSearch16");
						}

						using (var spTimerV4ServiceKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\SPTimerV4"))
						{
							SetVssWriterSecurity(vssAccessControlKey, vssDiagKey, spTimerV4ServiceKey, "SPTimerV4");
						}

						// The requestor entry uses the backup service's own account, not one read
						// from a service key.
						SetVssRequestorSecurity(vssAccessControlKey, vssDiagKey, "PBBackupService", BackupServer.Instance.ServiceUsername);
					}
				}
			}
			catch (Exception ex)
			{
				// A warning only; callers such as Start continue with whatever settings were
				// applied before the failure.
				Logger.Instance.Warn(string.Format("Could not confirm and/or set VSS access control settings in registry because of: {0}", ex.Message), ex);
			}
		}

		/// <summary>
		/// Reads the logon account from the service's ObjectName value and applies three
		/// independent grants to it: the writer flag in VssAccessControl, full control on the Diag
		/// key, and COM default access. Each grant has its own try, so one failure does not stop
		/// the others.
		/// </summary>
		private static void SetVssWriterSecurity(RegistryKey vssAccessControlKey, RegistryKey vssDiagKey, RegistryKey serviceRegistryKey, string serviceName)
		{
            // The stopped check runs only for services BackupServer lists as installed; a service
            // missing from that list is configured whenever its registry key exists.
            if (BackupServer.Instance.InstalledServices.Contains(serviceName))
            {
			    using (var serviceController = new ServiceController(serviceName))
			    {
				    if (serviceController.Status == ServiceControllerStatus.Stopped)
				    {
					    Logger.Instance.Debug(String.Format("Not setting VSS access control for service {0} user because this service is either stopped or disabled.", serviceName));
					    return;
				    }
			    }
            }

			if (serviceRegistryKey != null)
			{
				// The ObjectName value is cast to string; a non-string value would throw and reach
				// ConfirmVssAccessControl's catch.
				var serviceUsername = (string)serviceRegistryKey.GetValue("ObjectName");

				// No logon account means there is nobody to grant access to, so the service is
				// skipped without logging.
				if (serviceUsername != null)
				{
					try
					{
						SetVssWriterAccessControl(vssAccessControlKey, serviceUsername, serviceName);
					}
					catch (Exception ex)
					{
						Logger.Instance.Warn(string.Format("Could not set VSS writer access control for service user {0} for service {1} because of: {2}", serviceUsername, serviceName, ex.Message), ex);
					}

					try
					{
						SetVssRegistryKeyPermissions(vssDiagKey, serviceUsername);
					}
					catch (Exception ex)
					{
						Logger.Instance.Warn(string.Format("Could not grant full control permissions to VSS Diag registry key for service user {0} for service {1} because of: {2}", serviceUsername, serviceName, ex.Message), ex);
					}

					try
					{
						SetComDefaultAccess(serviceUsername);
					}
					catch (Exception ex)
					{
						Logger.Instance.Warn(string.Format("Could not set COM full access for service user {0} for service {1} because of: {2}", serviceUsername, serviceName, ex.Message), ex);
					}
				}
			}
		}

		/// <summary>
		/// Same three grants as the writer path, but it sets the requestor flag and takes the
		/// account name from the caller, not from the registry.
		/// </summary>
		private static void SetVssRequestorSecurity(RegistryKey vssAccessControlKey, RegistryKey vssDiagKey, string serviceName, string serviceUsername)
		{
			try
			{
				SetVssRequestorAccessControl(vssAccessControlKey, serviceUsername, serviceName);
			}
			catch (Exception ex)
			{
				Logger.Instance.Warn(string.Format("Could not set VSS requestor access control for service user {0} for service {1} because of: {2}", serviceUsername, serviceName, ex.Message), ex);
			}

			try
			{
				SetVssRegistryKeyPermissions(vssDiagKey, serviceUsername);
			}
			catch (Exception ex)
			{
				Logger.Instance.Warn(string.Format("Could not grant full control permissions to VSS Diag registry key for service user {0} for service {1} because of: {2}", serviceUsername, serviceName, ex.Message), ex);
			}

			try
			{
				SetComDefaultAccess(serviceUsername);
			}
			catch (Exception ex)
			{
				Logger.Instance.Warn(string.Format("Could not set COM full access for service user {0} for service {1} because of: {2}", serviceUsername, serviceName, ex.Message), ex);
			}
		}

		/// <summary>
		/// Adds the writer flag for the account while keeping any requestor flag already set.
		/// Outcomes: missing becomes WriterOnly, RequestorOnly becomes WriterAndRequestor,
		/// WriterOnly or WriterAndRequestor stays unchanged, and any other value is overwritten
		/// with WriterOnly.
		/// </summary>
		private static void SetVssWriterAccessControl(RegistryKey vssAccessControlKey, string serviceUsername, string serviceName)
		{
			var vssAccessControlValue = vssAccessControlKey.GetValue(serviceUsername);

			// The value name is the account name itself, so each account has one entry under the
			// key.
			if (vssAccessControlValue == null)
			{
				vssAccessControlKey.SetValue(serviceUsername, (int)Constants.VssAccessControlValues.WriterOnly);
				Logger.Instance.Info(String.Format(LocalizedStrings.Info_SettingVssAccessControlInRegistry, serviceUsername, (int)Constants.VssAccessControlValues.WriterOnly, Constants.VssAccessControlValues.WriterOnly));
			}
			else
			{
				// A value stored as anything but a DWORD makes this cast throw; the caller logs
				// that as a warning.
				var vssAccessControlValueInt = (int)vssAccessControlValue;

				if (vssAccessControlValueInt == (int)Constants.VssAccessControlValues.WriterOnly || vssAccessControlValueInt == (int)Constants.VssAccessControlValues.WriterAndRequestor)
				{
					Logger.Instance.Verbose(String.Format(LocalizedStrings.Debug_VssAccessControlCorrect, serviceName, serviceUsername));
				}
				else if (vssAccessControlValueInt == (int)Constants.VssAccessControlValues.RequestorOnly)
				{
					// Example: an account that already has RequestorOnly, such as one also used by
					// the backup service, ends with both flags and not just the writer flag.
					vssAccessControlKey.SetValue(serviceUsername, (int)Constants.VssAccessControlValues.WriterAndRequestor);
					Logger.Instance.Info(String.Format(LocalizedStrings.Info_SettingVssAccessControlInRegistry, serviceUsername, (int)Constants.VssAccessControlValues.WriterAndRequestor, Constants.VssAccessControlValues.WriterAndRequestor));
				}
				else
				{
					// Any unrecognized value is replaced with WriterOnly, not merged with it.
					vssAccessControlKey.SetValue(serviceUsername, (int)Constants.VssAccessControlValues.WriterOnly);
					Logger.Instance.Info(String.Format(LocalizedStrings.Info_SettingVssAccessControlInRegistry, serviceUsername, (int)Constants.VssAccessControlValues.WriterOnly, Constants.VssAccessControlValues.WriterOnly));
				}
			}
		}

		/// <summary>
		/// Mirror of SetVssWriterAccessControl for the requestor flag: missing becomes
		/// RequestorOnly, WriterOnly becomes WriterAndRequestor, RequestorOnly or
		/// WriterAndRequestor stays unchanged, and any other value becomes RequestorOnly.
		/// </summary>
		private static void SetVssRequestorAccessControl(RegistryKey vssAccessControlKey, string requestorServiceUsername, string serviceName)
		{
			var vssAccessControlValue = vssAccessControlKey.GetValue(requestorServiceUsername);

			if (vssAccessControlValue == null)
			{
				vssAccessControlKey.SetValue(requestorServiceUsername, (int)Constants.VssAccessControlValues.RequestorOnly);
				Logger.Instance.Info(String.Format(LocalizedStrings.Info_SettingVssAccessControlInRegistry, requestorServiceUsername, (int)Constants.VssAccessControlValues.RequestorOnly, Constants.VssAccessControlValues.RequestorOnly));
			}
			else
			{ 
				var vssAccessControlValueInt = (int)vssAccessControlValue;

				if (vssAccessControlValueInt == (int)Constants.VssAccessControlValues.RequestorOnly || vssAccessControlValueInt == (int)Constants.VssAccessControlValues.WriterAndRequestor)
				{
					Logger.Instance.Verbose(String.Format(LocalizedStrings.Debug_VssAccessControlCorrect, serviceName, requestorServiceUsername));
				}
				else if (vssAccessControlValueInt == (int)Constants.VssAccessControlValues.WriterOnly)
				{
					vssAccessControlKey.SetValue(requestorServiceUsername, (int)Constants.VssAccessControlValues.WriterAndRequestor);
					Logger.Instance.Info(String.Format(LocalizedStrings.Info_SettingVssAccessControlInRegistry, requestorServiceUsername, (int)Constants.VssAccessControlValues.WriterAndRequestor, Constants.VssAccessControlValues.WriterAndRequestor));
				}
				else
				{
					vssAccessControlKey.SetValue(requestorServiceUsername, (int)Constants.VssAccessControlValues.RequestorOnly);
					Logger.Instance.Info(String.Format(LocalizedStrings.Info_SettingVssAccessControlInRegistry, requestorServiceUsername, (int)Constants.VssAccessControlValues.RequestorOnly, Constants.VssAccessControlValues.RequestorOnly));
				}
			}
		}

		/// <summary>
		/// Adds an allow rule for full control on the given key and writes the whole ACL back; the
		/// key must have been opened with ChangePermissions or the write throws.
		/// </summary>
		private static void SetVssRegistryKeyPermissions(RegistryKey vssKey, String username)
		{
			var acl = vssKey.GetAccessControl();

			var ac = new System.Security.AccessControl.RegistryAccessRule(username,
			System.Security.AccessControl.RegistryRights.FullControl,
			System.Security.AccessControl.AccessControlType.Allow);

			acl.AddAccessRule(ac);
			vssKey.SetAccessControl(acl);
		}

		/// <summary>
		/// Ensures the machine-wide COM default access descriptor under the Ole key contains an
		/// allow entry for the account. It builds a new descriptor when none exists and otherwise
		/// adds to the stored one.
		/// </summary>
		private static void SetComDefaultAccess(string username)
		{
			// Translating the name to a SID throws if the account cannot be resolved; the caller
			// catches and logs that.
			var sid = (System.Security.Principal.SecurityIdentifier)(new System.Security.Principal.NTAccount(username).Translate(typeof(System.Security.Principal.SecurityIdentifier)));
			var byteArray = new byte[sid.BinaryLength];
			sid.GetBinaryForm(byteArray, 0);

			using (var oleRegistryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Ole", true))
			{
				// Without the Ole key nothing is written and no error is raised.
				if (oleRegistryKey != null)
				{
					var currentDefaultAccessPermission = (byte[])oleRegistryKey.GetValue("DefaultAccessPermission");

					System.Security.AccessControl.RawSecurityDescriptor rawSecurityDescriptor;

					// With no stored value, a full descriptor is built: allow entries for
					// LocalSystem, Administrators, Self and the account, with LocalSystem as owner
					// and Administrators as group.
					if (currentDefaultAccessPermission == null)
					{
						Logger.Instance.Debug("Setting access for " + username);

						var systemSid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
						var system = new System.Security.AccessControl.CommonAce(System.Security.AccessControl.AceFlags.None,
							System.Security.AccessControl.AceQualifier.AccessAllowed,
							3, systemSid, false, null);

						var localAdminSid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
						var localAdmins = new System.Security.AccessControl.CommonAce(System.Security.AccessControl.AceFlags.None,
							System.Security.AccessControl.AceQualifier.AccessAllowed,
							7,
							localAdminSid, false, null);

						var selfSid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.SelfSid, null);
						var self = new System.Security.AccessControl.CommonAce(System.Security.AccessControl.AceFlags.None,
							System.Security.AccessControl.AceQualifier.AccessAllowed,
							7,
							selfSid, false, null);

						var noNamC =
							new System.Security.AccessControl.CommonAce(System.Security.AccessControl.AceFlags.None, System.Security.AccessControl.AceQualifier.AccessAllowed,
								3, sid, false, null);


						// An empty container ACL, serialized and read back as a RawAcl so the
						// entries can be inserted in exactly the order given.
						var discretionaryAcl = new System.Security.AccessControl.DiscretionaryAcl(true, false, 1);

						var discretionaryAclBytes = new byte[discretionaryAcl.BinaryLength];
						discretionaryAcl.GetBinaryForm(discretionaryAclBytes, 0);

						// InsertAce at Count appends, so the resulting order is LocalSystem,
						// Administrators, Self, then the account.
						var discretionaryAclRaw = new System.Security.AccessControl.RawAcl(discretionaryAclBytes, 0);
						discretionaryAclRaw.InsertAce(discretionaryAclRaw.Count, system);
						discretionaryAclRaw.InsertAce(discretionaryAclRaw.Count, localAdmins);
						discretionaryAclRaw.InsertAce(discretionaryAclRaw.Count, self);
						discretionaryAclRaw.InsertAce(discretionaryAclRaw.Count, noNamC);

						rawSecurityDescriptor = new System.Security.AccessControl.RawSecurityDescriptor(System.Security.AccessControl.ControlFlags.DiscretionaryAclPresent, systemSid, localAdminSid, null, discretionaryAclRaw);
					}
					else
					{
						// Parses the stored descriptor and works on its DACL in place; existing
						// entries are kept as they are.
						rawSecurityDescriptor = new System.Security.AccessControl.RawSecurityDescriptor(currentDefaultAccessPermission, 0);
						var dacl = rawSecurityDescriptor.DiscretionaryAcl;
						var allowUsernameCom =
							new System.Security.AccessControl.CommonAce(System.Security.AccessControl.AceFlags.None, System.Security.AccessControl.AceQualifier.AccessAllowed,
								3, sid, false, null);
						// The entry counts as present only if it is an allow entry for the same
						// SID with both bits of mask 3 set. Example: an existing allow entry with
						// mask 1 does not count, so a new entry with mask 3 is appended beside it.
						var alreadyAllowed = dacl.OfType<System.Security.AccessControl.CommonAce>().Any(a =>
							a.AceQualifier == System.Security.AccessControl.AceQualifier.AccessAllowed && a.SecurityIdentifier == sid && (a.AccessMask & 3) == 3);
						if (!alreadyAllowed)
						{
							// Skipping the insert when the entry exists keeps repeated startups
							// from stacking duplicate entries.
							dacl.InsertAce(dacl.Count, allowUsernameCom);
						}
						rawSecurityDescriptor.DiscretionaryAcl = dacl;
					}

					// Both branches end here: the descriptor is serialized to a new buffer and
					// always written back as a binary value, even when nothing was added.
					currentDefaultAccessPermission = new byte[rawSecurityDescriptor.BinaryLength];
					rawSecurityDescriptor.GetBinaryForm(currentDefaultAccessPermission, 0);
					oleRegistryKey.SetValue("DefaultAccessPermission", currentDefaultAccessPermission, RegistryValueKind.Binary);
				}
			}
		}

		public List<ServiceApplicationDescriptor> RetrieveServiceApplicationDescriptors()
		{
			throw new NotImplementedException();
		}

		public SPRequestResult BackupServiceApplication(string backupSetRootPath, List<string> serviceApplicatios)
		{
			throw new NotImplementedException();
		}

		public SPRequestResult RestoreServiceApplication(string backupSetRootPath, List<string> serviceApplicatios)
		{
			throw new NotImplementedException();
		}

		public void EnsureServiceUserIsSPFarmAdmin()
		{
			throw new NotSupportedException();
		}

		public bool IsUserSPFarmAdmin(string username)
		{
			throw new NotSupportedException();
		}

		public PBSerializedObjectList<LivePBServer> GetLiveServers()
		{
			throw new NotSupportedException();
		}

		public PBSerializedObjectList<LivePBServer> GetAllLiveServers()
		{
			throw new NotSupportedException();
		}

		public IDictionary<string, string> GetDataBasesBySPServer()
		{
			throw new NotSupportedException();
		}

		public IList<string> GetSPWebApplicationPathRoots()
		{
			throw new NotSupportedException();
		}

		public IList<LivePBDatabase> GetOfflineDatabases()
		{
			throw new NotSupportedException();
		}

		public void GrantFullControlToWebApplications()
		{
			throw new NotSupportedException();
		}

		public void UninstallTimerJobs()
		{
			throw new NotSupportedException();
		}
	}
}
