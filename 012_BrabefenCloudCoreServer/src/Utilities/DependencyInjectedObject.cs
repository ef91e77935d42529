/*
 * Gives derived types the core factory and, taken once from it at construction, the trace manager,
 * configuration manager, email manager and one named trace source.
 */
namespace Brabefen.Cloud.Core.Server.Utilities
{
    using Interfaces;
    using Interfaces.Utilities;

    public abstract class DependencyInjectedObject
    {
        protected ICoreServiceFactory _factory;
        protected ITraceEventProvider _logger;
        protected ITraceManager _traceManager;
        protected IConfigurationManager _config;
        protected IEmailManager _emailManager;

        public DependencyInjectedObject(Interfaces.ICoreServiceFactory factory, string wellKnownTraceSourceName)
        {
            Guard.ArgumentNotNull(factory, "factory");
            Guard.ArgumentNotNullOrEmptyString(wellKnownTraceSourceName, "wellKnownTraceSourceName");

            this._factory = factory;
            this._traceManager = factory.GetTraceManager();
            // The trace source is looked up by the given name through the trace manager's indexer.
            this._logger = this._traceManager[wellKnownTraceSourceName];
            this._config = this._factory.GetConfigurationManager();
            this._emailManager = this._factory.GetEmailManager();
        }
    }
}
