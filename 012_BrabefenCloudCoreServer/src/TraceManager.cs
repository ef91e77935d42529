/*
 * Keeps one process-wide cache of named trace event providers, each created on first request
 * through the service factory and found by key through a generated Guid. It also moves events from
 * background-capable providers onto a single consumer thread. Providers passed to Add that support
 * background dispatch raise events into a blocking queue. The thread started in the constructor
 * drains that queue, committing each event through the provider that raised it, and Dispose
 * completes the queue and waits for the backlog to finish. Once the configuration manager is first
 * read, changes to the diagnostics setting reload trace configuration, falling back to a backup
 * file if the reload fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Platform.Contracts;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Debugs = System.Diagnostics.Debugger;
using Trace = System.Diagnostics.Trace;

namespace Brabefen.Cloud.Core.Server
{
    public class TraceManager : ITraceManager, IDisposable
    {
        #region Fields
        
        /// <summary>
        /// Static, so every TraceManager instance shares the same providers; keyed by the Guid that
        /// traceProviderGuidToSourceMap assigns to each string key.
        /// </summary>
        private static readonly IDictionary<Guid, ITraceEventProvider> traceProviderCache
            = new Dictionary<Guid, ITraceEventProvider>(InitialCacheSize);

        /// <summary>
        /// Maps each provider key string to the Guid under which its provider is stored in
        /// traceProviderCache; writes and the lookups' reads happen under traceProviderCacheLock.
        /// </summary>
        private static readonly IDictionary<string, Guid> traceProviderGuidToSourceMap
        = new Dictionary<string, Guid>(InitialCacheSize);

        /// <summary>
        /// Guards creation and insertion in both static dictionaries, and is static because they
        /// are.
        /// </summary>
        private static readonly object traceProviderCacheLock = new object();
        private const int InitialCacheSize = 10;

        private ICoreServiceFactory _factory;
        /// <summary>
        /// Created lazily, so the factory is asked for the configuration manager and SettingChanged
        /// is subscribed only on the first read of Value.
        /// </summary>
        private Lazy<IConfigurationManager> _config;
        /// <summary>
        /// Hand-off between provider event handlers, which produce, and the background thread, the
        /// sole consumer; CompleteAdding in Dispose ends the consumer loop.
        /// </summary>
        private BlockingCollection<OnDispatchTraceEventArgs> _bgQueue = new BlockingCollection<OnDispatchTraceEventArgs>();
        private Thread _thread;
        /// <summary>
        /// Lets Dispose run its shutdown only once.
        /// </summary>
        private Boolean _disposed;

        #endregion 

        #region Constructor

        public TraceManager(ICoreServiceFactory factory)
        {
            _factory = factory;

            _config = new Lazy<IConfigurationManager>(() =>
            {
                var config = factory.GetConfigurationManager();
                config.SettingChanged += ConfigurationChanged;
                return config;
            });

            ThreadStart fx = new ThreadStart(BackgroundThreadMain);
            _thread = new Thread(fx);
            // Background thread, so it does not keep the process alive; it starts waiting on the
            // queue at once, before any provider has been added.
            _thread.IsBackground = true;
            _thread.Start();

            // Ties shutdown to app domain unload so queued events are committed before the domain
            // goes away; Dispose returns immediately if it already ran.
            AppDomain.CurrentDomain.DomainUnload += delegate { Dispose(); };
        }

        #endregion

        #region ITraceManager implementation
        public bool HasTraceSourceProvider(string key)
        {
            Guid providerId;
            // Reports only keys already registered through the indexer; unlike the indexer it
            // never creates a provider.
            lock (traceProviderCacheLock)
                return traceProviderGuidToSourceMap.TryGetValue(key, out providerId);
        }

        /// <summary>
        /// Direct index access to Trace Provider reachable via String Key.
        /// </summary>
        /// <remarks>
        /// Implemented for Convenience.
        /// In future, wherever we implement a ITraceProviderFactory or a ITraceManager.Provider(key) etc... risks losing the ability to 
        /// resolve Trace Event Sources in disaster when the Dependency Injection system does not start up.
        /// It may make source of invocation unclear, but utility of in-code invocation of string literals is considered to be significant.
        /// </remarks>
        /// <param name="key">Key string of trace event provider to be used.</param>
        public ITraceEventProvider this[String key]
        {
            get
            {
                ITraceEventProvider provider = null;

                Guid id;
                // A key seen before resolves to its Guid and then to the cached provider under the
                // lock.
                lock (traceProviderCacheLock)
                {
                    if (traceProviderGuidToSourceMap.TryGetValue(key, out id))
                    {
                        // in the absence of a Key-Tracking-overhead problem that will arise from using the untuitive Guid key, this access is completing our available information.
                        traceProviderCache.TryGetValue(id, out provider);
                    }
                    else
                    {  // here begins the logic to register the key and to use the Guid as the cache key thereafter.
                       // construct the provider
                        id = System.Guid.NewGuid();

                        // The provider is created under the lock held above and stored under a
                        // freshly generated Guid, to which the key is then mapped.
                        // no exception was thrown, key not found.
                        // request it from the factory.
                        if (!traceProviderCache.TryGetValue(id, out provider))
                        {
                            // no provider is available, a factory will return one...
                            // create provider
                            provider = _factory.GetTraceEventProvider(key);

                            // cache provider
                            traceProviderCache.Add(id, provider);

                            // register key-to-guid mapping in cache
                            traceProviderGuidToSourceMap.Add(key, id);
                        }
                    }
                }
                // Example: the first read of this["AuthMiddleware"] creates and caches a provider,
                // and later reads return that same instance.
                return provider;
            }
        }

        public void Add(ITraceEventProvider provider)
        {
            // A null provider is rejected by the guard before the cast.
            Guard.ArgumentNotNull(provider, nameof(provider));

            IBackgroundTraceEvents asyncProvider = provider as IBackgroundTraceEvents;
            // Providers without background support are ignored and get no handler.
            if (asyncProvider == null)
                return;
            // The handler is attached only when IsInitialized returns false; a provider reporting
            // true gets nothing from this call.
            if (!asyncProvider.IsInitialized())
                asyncProvider.DispatchTraceEvent += OnDispatchTraceEventHandler;
        }

        // This method registers the TraceManager as a listener for settings change in the system
        public void ListenForDiagnosticConfigChanges()
        {
            // Reading Value runs the lazy initializer, which subscribes ConfigurationChanged;
            // later calls have no further effect.
            var accessor = _config.Value; // register for notification for any changes

        }

        #endregion
        
        #region ITraceEventProviders Instantiation.

        /// <summary>
        /// Each named property goes through the indexer with a fixed key, so its first access
        /// creates and caches that provider.
        /// </summary>
        public ITraceEventProvider QueueStorageComponent => this["QueueStorageComponent"];
        public ITraceEventProvider ConfigurationComponent => this["ConfigurationComponent"];
        public ITraceEventProvider EntityStorageComponent => this["EntityStorageComponent"];
        public ITraceEventProvider FileStorageComponent => this["FileStorageComponent"];
        public ITraceEventProvider IdentityComponent => this["IdentityComponent"];
        public ITraceEventProvider StorageValetComponent => this["StorageValetComponent"];
        public ITraceEventProvider WebAppComponent => this["WebAppComponent"];
        public ITraceEventProvider WorkerRoleComponent => this["WorkerRoleComponent"];
        public ITraceEventProvider WorkflowComponent => this["WorkflowComponent"];
        public ITraceEventProvider PlatformComponent => this["PlatformComponent"];
        public ITraceEventProvider ResiliencyComponent => this["ResiliencyComponent"];

        public ITraceEventProvider MiddlewareStartup => this["MiddlewareStartup"];
        public ITraceEventProvider DependencyInjectionMiddleware => this["DependencyInjectionMiddleware"];
        public ITraceEventProvider CorrelationBehaviorMiddleware => this["CorrelationBehaviorMiddleware"];
        public ITraceEventProvider AuthMiddleware => this["AuthMiddleware"];
        public ITraceEventProvider CacheMiddleware => this["CacheMiddleware"];
        public ITraceEventProvider DiscoveryMiddleware => this["DiscoveryMiddleware"];
        public ITraceEventProvider VersionMiddleware => this["VersionMiddleware"];
        
        public ITraceEventProvider AppPermissionMiddleware => this["AppPermissionMiddleware"];

        #endregion

        #region Private Helpers
        /// <summary>
        /// Test only, broadcasts a message via each ITraceEventProvider instance that has been created
        /// </summary>
        /// <param name="msg">text to message to Broadcast</param>
        public void BroadcastTestMsg(String msg)
        {
            // Covers every provider in the static cache, including those created through other
            // TraceManager instances, writing one info, one warning and one error line for each.
            foreach(var traceEventProvider in traceProviderCache.Values)
            {
                traceEventProvider.TraceInfo("Info-TestBroadCast:" + msg);
                traceEventProvider.TraceWarning("Warn-TestBroadCast:" + msg);
                traceEventProvider.TraceError("Error-TestBroadCast:" + msg);
            }
        }

        /// <summary>
        /// Qualifies the TraceEvent message and sends it for background logging iff the source was wrapped with an asynchronous provider.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnDispatchTraceEventHandler(object sender, OnDispatchTraceEventArgs args)
        {
            // Events whose source lacks background support are dropped rather than queued.
            if( !(args.FromProvider is IBackgroundTraceEvents) )
                return;

            // Producers only enqueue here; the commit happens later on the background thread, so
            // the caller does not wait for the write.
            try
            {
                _bgQueue?.Add(args);
            }
            catch (InvalidOperationException) { }
        }

        private void BackgroundThreadMain()
        {
            try
            {
                Console.WriteLine("Background Logging Thread Starting..." + DateTime.Now );
                // GetConsumingEnumerable blocks while the queue is empty and ends once
                // CompleteAdding has been called and the remaining items are drained.
                foreach (OnDispatchTraceEventArgs args in _bgQueue.GetConsumingEnumerable())
                {
                    try
                    {
                        IBackgroundTraceEvents provider = args.FromProvider as IBackgroundTraceEvents;
                        if (provider == null)
                            continue;

                        // The event is written by the same provider that raised it, with the
                        // values captured when it was dispatched.
                        provider.CommitTraceEvent(args.EventCache, args.EventType, args.EventCategory, args.EventId, args.Format, args.Args);
                    }
                    catch (ThreadAbortException) { break; }
                    catch (Exception e)
                    {
                        // A failing event is reported to Trace and skipped, so one bad event does
                        // not stop the loop.
                        Trace.WriteLine(String.Format("TraceManager.BackgroundThread.TraceEvent Failure.  Unexpected Logging Exception: {0} at {1}.", e.Message, e.StackTrace));
                    }
                }
            }
            catch (ThreadAbortException) { }
            catch (OperationCanceledException) { }    // intentionally suppressed
            // The consumer ends the queue's life: it disposes and clears it after the loop, which
            // is why Dispose checks for null.
            _bgQueue.Dispose();
            _bgQueue = null;
            Console.WriteLine("Background Logging Thread Ending..." + DateTime.Now);
        }

        private void ConfigurationChanged(object src, SettingChangedEventArgs args)
        {
            // Only the diagnostics setting triggers a reload; other setting names are ignored.
            if ("systemDiagnostics.config" == args.SettingName)
            {
                ApplyConfigSectionContents();
                Console.WriteLine("TraceManager Received notification of setting change: '{0}'", args.SettingName);
            }
        }

        private void ApplyConfigSectionContents()
        {
            // Both files sit beside the app domain's configuration file: for a configuration file
            // in folder X the live file is X\systemDiagnostics.config and the backup
            // X\systemDiagnostics.config.bak.
            string configFilePath = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile), "systemDiagnostics.config");
            string backupFilePath = configFilePath + ".bak";

            // the XML configuration settings may have been updated, we must now Refresh the Trace management system to respect the value.
            ConfigurationComponent.TraceInfo("Deploying central diagnostics configuration content");
#pragma warning disable RECS0022
            // The outer catch also covers failures of the logging calls made before the refresh.
            try
            {
                // Causes Tracing subsystem to clear any source, listeners, and filters already in effect, and to redeploy them as Configured.
                ConfigurationComponent.TraceInfo("Apply latest diagnostics configuration from centralized profile {0} to running process.", _config.Value.EnvironmentProfile);
                try {
                    // Trace.Refresh rereads the configuration and rebuilds trace sources,
                    // listeners and filters from it.
                    Trace.Refresh();
                }
                catch {
                    // The live file is deleted only when a backup exists, so the outer catch can
                    // replace it; without a backup the file stays and only the error is traced.
                    ConfigurationComponent.TraceInfo("Problem encountered Applying latest diagnostics configuration from centralized profile {0} to location: {1}", _config.Value.EnvironmentProfile, configFilePath);
                    // kill off the latest configuration settings because of possible error
                    if (File.Exists(backupFilePath))
                        File.Delete(configFilePath);
                    // force an exception up
                    throw;
                }
            }
            catch (Exception ex)
            {
                // by this time source+listeners+filters will all be default state.
                // guarantee the diagnostics file is in place to reload default a.s.a.p.
                if (!File.Exists(configFilePath) && File.Exists(backupFilePath))
                {
                    // Restore runs only when the live file is gone and a backup exists; the copy
                    // is applied at once, and an exception from this second refresh propagates to
                    // the caller.
                    ConfigurationComponent.TraceInfo("Restoring diagnostics configuration from backup '{0}' to location: '{1}'", backupFilePath, configFilePath);
                    File.Copy(backupFilePath, configFilePath);
                    ConfigurationComponent.TraceInfo("Applying Restored diagnostics configuration to running process.");
                    Trace.Refresh();
                    ConfigurationComponent.TraceInfo("Restored diagnostics configuration from backup '{0}' to location: '{1}'", backupFilePath, configFilePath);
                }
                // issue an error notification to the Platform with highest priority (without consulting TraceClient Settings)
                ConfigurationComponent.TraceError(ex);
            }
#pragma warning restore RECS0022
        }

        #endregion

        public void Dispose()
        {
            if (_disposed)
                return;
            // CompleteAdding lets the background thread finish the events already queued and then
            // leave its loop; OnDispatchTraceEventHandler calls after this drop their event.
            if (_bgQueue != null)
                _bgQueue.CompleteAdding();
            if (_thread != null)
            {
                // Join blocks until the backlog is committed, so Dispose can take as long as the
                // queued writes.
                _thread.Join();
                _thread = null;
            }
            _disposed = true;
        }
    }

}
