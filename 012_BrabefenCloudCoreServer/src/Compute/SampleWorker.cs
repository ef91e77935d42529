/*
 * Minimal worker-role entry point that traces a heartbeat once a second until told to stop.
 * OnStart only reports success, and Run blocks in its loop on the calling thread. OnStop, called
 * from another thread, clears the shared flag that ends the loop. Each method brackets its work
 * with TraceIn and TraceOut on the "WorkerRoleComponent" trace source.
 */
using System;
using System.Data.Common;
using System.Net.NetworkInformation;
using System.Threading;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Compute
{
    /// <summary>
    ///     This is just a default stub since all Worker Roles are required to be an
    ///     IWorkerEntryPoint implementing class and have a fixed load path.
    /// </summary>
    public class SampleWorker : IWorkerEntryPoint
    {
        /// <summary>
        /// Volatile, so the loop in Run sees the write made by OnStop on another thread rather than
        /// a cached value.
        /// </summary>
        private volatile bool running;
        private readonly ITraceEventProvider _logger;
        
        public SampleWorker(ICoreServiceFactory factory)
        {
            Guard.ArgumentNotNull(factory, "factory");
            _logger = factory.GetTraceManager()["WorkerRoleComponent"];
        }

        public void Run()
        {
            Guid ident = _logger.TraceIn();
            try
            {
                running = true;
                while (running)
                {
                    _logger.TraceInfo("SampleWorker Information {0}", "Compute.Working");
                    // Stopping can take up to about a second, since the flag is checked only
                    // between sleeps.
                    Thread.Sleep(1000);
                }
            }
            finally
            {
                _logger.TraceOut(ident);
            }
        }

        public void OnStop()
        {
            Guid ident = _logger.TraceIn();
            try
            {
                running = false;
            }
            finally
            {
                _logger.TraceOut(ident);
            }
        }

        public bool OnStart()
        {
            Guid ident = _logger.TraceIn();
            try
            {
                return true;
            }
            finally
            {
                _logger.TraceOut(ident);
            }
        }

    }
}
