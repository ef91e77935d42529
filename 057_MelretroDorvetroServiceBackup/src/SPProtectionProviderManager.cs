/*
 * Loads backup protection providers on demand and relays their work back to the rest of the
 * service. Each provider type lives in its own assembly beside the executable; it is obtained from
 * its static Instance property the first time it is requested and then cached for the life of the
 * process. Every request reapplies the current service configuration. On creation, the provider's
 * completion, imported-configuration and status events are hooked to the operation manager, the
 * owning management service and the status queue. A separate PowerShell bridge raises an event and
 * blocks until a subscriber reports the script's outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Service.Backup.Events;
using Melretro.Dorvetro.Service.Backup.Service;

namespace Melretro.Dorvetro.Service.Backup
{
    internal static class SPProtectionProviderManager
    {
        #region Delegates and Events
        /// <summary>
        /// A handler must be subscribed before ExcutePowerShell is called, because the event is
        /// raised without a null check; the handler must always set CommandExecuted, after setting
        /// Result or Exception.
        /// </summary>
        internal static event EventHandler<PowerShellScriptArg> ExcutePowerShellScript;
        #endregion Delegates and Events

        #region Private fields
        private static readonly Dictionary<SPProtectionProviderType, ISPProtectionProvider> providers = new Dictionary<SPProtectionProviderType, ISPProtectionProvider>();
        #endregion
       
        #region Public methods
        /// <summary>
        /// Blocks the calling thread until the handler signals, then rethrows the handler's
        /// exception on this thread or returns its result string.
        /// </summary>
        internal static string ExcutePowerShell(string script)
        {
            PowerShellScriptArg eventArgs = new PowerShellScriptArg(script);
            ExcutePowerShellScript(new object(), eventArgs);
            eventArgs.CommandExecuted.WaitOne();

            if (eventArgs.Exception != null)
            {
                throw eventArgs.Exception;
            }

            return eventArgs.Result;
        }

        #endregion

        public static ISPProtectionProvider GetProtectionProvider(SPProtectionProviderType providerType)
        {
            // The lock makes loading and caching atomic, so concurrent first requests for one type
            // load and wire a single provider.
            lock (providers)
            {
                ISPProtectionProvider provider;
                if (providers.TryGetValue(providerType, out provider))
                {
                    // Cached providers are reconfigured on every request so they pick up the
                    // current service settings and username.
                    ConfigureProvider(provider);
                }
                else
                {
                    Type providerTypeInfo = null;

                    // Each case turns any load failure, such as a missing DLL or type, into a
                    // PBException naming the expected file; the Vss case also prints the original
                    // exception to the console.
                    switch (providerType)
                    {
                        case SPProtectionProviderType.Main:
                            try
                            {
                                string providerPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "PBContentBackup.dll");
                                var providerAssembly = Assembly.LoadFile(providerPath);
                                providerTypeInfo = providerAssembly.GetType("Melretro.Dorvetro.Service.Backup.Partial.ContentSPProtectionProvider");
                            }
                            catch
                            {
                            }
                            if (providerTypeInfo == null)
                            {
                                throw new PBException("Could not load Content Backup provider.  The PBContentBackup.dll containing ContentSPProtectionProvider must be located in the same directory as the PBBackupService.exe");
                            }
                            break;
                        case SPProtectionProviderType.Vss:
                            try
                            {
                                string providerPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "PBVSSBackup.dll");
                                var providerAssembly = Assembly.LoadFile(providerPath);
                                providerTypeInfo = providerAssembly.GetType("Melretro.Dorvetro.Service.Backup.VSS.VssSPProtectionProvider");
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                            }
                            if (providerTypeInfo == null)
                            {
                                throw new PBException("Could not load VSS provider.  The PBVSSBackup.dll containing VssSPProtectionProvider must be located in the same directory as the PBBackupService.exe");
                            }
                            break;
                        // CdbRestore and CdbPartialRestore both resolve CdbSPProtectionProvider
                        // from PBCdbBackup.dll and are cached under separate keys.
                        case SPProtectionProviderType.CdbRestore:
                            try
                            {
                                string providerPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "PBCdbBackup.dll");
                                var providerAssembly = Assembly.LoadFile(providerPath);
                                providerTypeInfo = providerAssembly.GetType("Melretro.Dorvetro.Service.Backup.Partial.CdbSPProtectionProvider");
                            }
                            catch
                            {}
                            if (providerTypeInfo == null)
                            {
                                throw new PBException("Could not load Content Db Restore provider.  The PBCdbBackup.dll containing ContentSPProtectionProvider must be located in the same directory as the PBBackupService.exe");
                            }
                            break;
                        case SPProtectionProviderType.CdbPartialRestore:
                            try
                            {
                                string providerPath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "PBCdbBackup.dll");
                                var providerAssembly = Assembly.LoadFile(providerPath);
                                providerTypeInfo = providerAssembly.GetType("Melretro.Dorvetro.Service.Backup.Partial.CdbSPProtectionProvider");
                            }
                            catch
                            { }
                            if (providerTypeInfo == null)
                            {
                                throw new PBException("Could not load Content Db Partial Restore provider.  The PBCdbBackup.dll containing CdbSPProtectionProvider must be located in the same directory as the PBBackupService.exe");
                            }
                            break;
                    }

                    if (providerTypeInfo != null)
                    {
                        // The provider type must expose a public static Instance property; its
                        // value is cast to ISPProtectionProvider, so any other type there throws
                        // InvalidCastException.
                        PropertyInfo instanceProperty = providerTypeInfo.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                        MethodInfo instancePropertyGetter = instanceProperty.GetGetMethod();
                        object providerInstance = instancePropertyGetter.Invoke(null, null);
                        provider = (ISPProtectionProvider)providerInstance;
                    }

                    bool alreadyWired = providers.ContainsValue(provider);
                    providers.Add(providerType, provider);

                    ConfigureProvider(provider);

                    // Events are wired only here, on first creation of a provider instance, so each
                    // cached provider's handlers are attached once; later requests only reconfigure.
                    if (!alreadyWired)
                    {
                        WireProviderEvents(provider);
                    }
                }

                return provider;
            }
        }

        private static void ConfigureProvider(ISPProtectionProvider provider)
        {
            // Settings and username are read from the BackupServer singleton at call time rather
            // than stored here.
            provider.SetProviderConfiguration(BackupServer.Instance.ServiceConfig, BackupServer.Instance.ServiceUsername);
        }

        private static void WireProviderEvents(ISPProtectionProvider provider)
        {
            provider.OperationCompleted += provider_OperationCompleted;
            provider.OperationConfigImported += provider_OperationConfigImported;
            provider.StatusSubmitted += provider_StatusSubmitted;
        }

        static void provider_OperationCompleted(object sender, OperationEventArgs e)
        {
            // Completion is passed straight to OperationManager on the thread that raised the
            // event.
            OperationManager.Instance.CompleteOperation(e.Operation);
        }

        static void provider_OperationConfigImported(object sender, OperationConfigEventArgs e)
        {
            // The imported configuration names its management service, and it is saved there
            // together with the backup set's assembly version.
            ManagementServiceInfo service = ManagementServiceManager.Instance.GetService(e.OperationConfig.ManagementServiceName);
            service.ManagementService.SaveImportedOperation(e.OperationConfig, e.BackupSetAssemblyVersion);
        }

        static void provider_StatusSubmitted(object sender, StatusSubmittedEventArgs e)
        {
            // Statuses are queued with their management service name rather than sent, so delivery
            // and any caching while the service is down happen elsewhere.
            BackupServer.Instance.StatusQueue.Enqueue(e.OperationStatus, e.ManagementServiceName);
        }
    }
}
