/*
 * Holds one process-wide Unity container and the core service factory resolved from it, and builds
 * per-user factories on demand. SetCoreFactory must run first, because it stores the container and
 * resolves the default factory that GetCoreFactory() returns. The overload taking a UserContext
 * creates a child container and registers user and tenant providers filled from that context. It
 * then registers the factory, repositories and a token-aware request handler in the child and
 * resolves the factory there. Services built from it act for that user, while the parent container
 * keeps its own registrations.
 */
using Microsoft.Practices.Unity;
using System;
using System.Net.Http;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Licensing.Client;
using Brabefen.Cloud.Core.Licensing.Interfaces;
using Brabefen.Cloud.Client;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.Cloud.Metric.Client;
using Brabefen.Cloud.Core.Server;
using Microsoft.Practices.Unity.Configuration;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Server.Repositories;

namespace Brabefen.ContentAnalysis.CloudHelper
{
    public class CoreFactory
    {
        private ICoreServiceFactory _factory;
        /// <summary>
        /// Guards creation of the single instance across threads.
        /// </summary>
        private static object _lock = new object();
        private static CoreFactory _instance;
        private IUnityContainer _container;
        private CoreFactory() { }
        /// <summary>
        /// Uses double-checked locking. The outer null test skips the lock once the instance
        /// exists, and the inner test stops two threads that both passed the outer test from each
        /// creating an instance.
        /// </summary>
        public static CoreFactory Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new CoreFactory();
                        }
                    }
                }
                return _instance;
            }
        }
        /// <summary>
        /// A later call replaces both the container and the factory. GetCoreFactory() returns null
        /// until this has run.
        /// </summary>
        public void SetCoreFactory(IUnityContainer container)
        {
            _container = container;
            _factory = container.Resolve<ICoreServiceFactory>();
        }

        public ICoreServiceFactory GetCoreFactory()
        {
            return _factory;
        }
        
        /// <summary>
        /// Each call builds a new child container, so factories from different calls share no user
        /// registrations. The call throws if SetCoreFactory has not run, because _container is then
        /// null.
        /// </summary>
        public ICoreServiceFactory GetCoreFactory(UserContext userContext)
        {
            var childContainer = _container.CreateChildContainer();
            // Every field is copied from userContext except CorrelationId, which is left empty.
            var faux = new Cloud.Core.Server.Utilities.FauxUserContextProvider
            {
                AccessToken = userContext.AccessToken,
                AccessTokenExpiryUtc = userContext.AccessTokenExpiryUtc,
                ClientId = userContext.ClientId,
                CorrelationId = string.Empty,
                CurrentTenant = userContext.CurrentTenant,
                RefreshToken = userContext.RefreshToken,
                SessionId = userContext.SessionId,
                UserId = userContext.UserId,
                UserName = userContext.UserName,
                UserRoles = userContext.UserRoles
            };
            childContainer.RegisterInstance<IUserContextProvider>(faux);
            var fauxTenant = new Cloud.Core.Server.Utilities.FauxTenantProvider(userContext.CurrentTenant);
            childContainer.RegisterInstance<ITenantProvider>(fauxTenant);
            // The providers are registered before configuration, so the factory and request
            // handler resolved from the child see this user and tenant.
            ConfigureChildContainer(childContainer);
            return childContainer.Resolve<ICoreServiceFactory>();
        }
        private void ConfigureChildContainer(IUnityContainer containerUserContext)
        {
            try
            {

                // The factory is given the child container, so the services it resolves come from
                // the child registrations.
                var coreServiceFactory = new CoreServiceFactory(containerUserContext);
                containerUserContext.RegisterInstance<ICoreServiceFactory>(coreServiceFactory);
                containerUserContext
                .RegisterType(typeof(IEntityRepository<>), typeof(SimpleEntityRepository<>));
                // The handler is created when it is resolved. It looks up the IdentityService URL
                // from the service catalog and builds the authentication client from the child's
                // user context and its ClientId.
                containerUserContext.RegisterType(typeof(IRequestHandler), typeof(TokenAwareRequestHandler),
                    new InjectionFactory((c, t, s) =>
                    {
                        var serviceCatalog = containerUserContext.Resolve<IServiceCatalogProvider>().GetService("IdentityService");
                        var userContext = containerUserContext.Resolve<IUserContextProvider>();
                        return new TokenAwareRequestHandler(
                            new AuthenticationServiceClient(new AuthenticationClientOptions(new Uri(serviceCatalog.Url), userContext.ClientId)
                            {
                                UserContext = userContext
                            }), null);
                    }));
            }
            catch (Exception ex)
            {
                // Wraps any configuration failure, putting the full text of the original exception
                // in the message.
                throw new Exception($"An error occurred while configuring child containers. Error {ex}");
            }
           
        }
    }
}
