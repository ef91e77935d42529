/*
 * Builds IPlatform instances from a Unity container, choosing the named registration that matches
 * the requested PlatformType and overriding its logger, retry factory and request handler
 * constructor parameters. The logger is a trace provider looked up by source name in the
 * container's ITraceManager, or resolved and then added to it.
 */
using Microsoft.Practices.Unity;
using System;

using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Platform.Contracts;
using Brabefen.Cloud.Platform.Kernel;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public class PlatformFactory : IPlatformFactory
    {
        private readonly IUnityContainer _container = null;

        public PlatformFactory(IUnityContainer container)
        {
            Guard.ArgumentNotNull(container, "container");
            _container = container;
        }

        public IPlatform GetPlatform(PlatformType platform)
        {
            var traceEventProvider = GetTraceEventProvider("PlatformComponent");

            // Each override replaces a constructor parameter of that name for the types Unity
            // builds in this resolve.
            var overrides = new ResolverOverride[] {
                    new ParameterOverride("logger", traceEventProvider),
                    new ParameterOverride("retryFactory", new PlatformRetryFactory(traceEventProvider)),
                    new ParameterOverride("handler", new PlatformRequestHandler(new Brabefen.Cloud.Core.Web.RequestHandler()))
                };

            // The registration name is the enum value's name from ToString.
            var platformProv = _container.Resolve<IPlatform>(platform.ToString(), overrides);
            if (platformProv == null)
            {
                throw new InvalidOperationException($"Cannot create Platform requested for '{platform.ToString()}'");
            }

            return platformProv;
        }

        private ITraceEventProvider GetTraceEventProvider(string sourceName)
        {
            var traceMng = _container.Resolve<ITraceManager>();

            // An existing source with this name is reused.
            if (traceMng.HasTraceSourceProvider(sourceName))
            {
                return traceMng[sourceName];
            }
            else
            {
                var traceEv = _container.Resolve<ITraceEventProvider>(new ParameterOverride("sourceName", sourceName));

                var frameworkTraceEvent = traceEv as IBackgroundTraceEvents;
                // Only a new IBackgroundTraceEvents provider that is not yet initialized is added
                // to the manager; any other provider is returned unregistered, so the next call
                // resolves a fresh one.
                if (frameworkTraceEvent != null && !frameworkTraceEvent.IsInitialized())
                {
                    traceMng.Add(traceEv);
                }

                return traceEv;
            }
        }
    }
}
