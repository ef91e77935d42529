using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Managers;

namespace Brabefen.Cloud.Core.Server.WebApi
{
    public static class CoreServiceFactoryExtensions
    {
        /// <summary>The app sessions kept in the factory's SimpleSession table.</summary>
        public static IAppLocalSessionManager GetSimpleSessionManager(this ICoreServiceFactory factory)
        {
            return new SimpleAppSessionManager(factory);
        }
    }
}
