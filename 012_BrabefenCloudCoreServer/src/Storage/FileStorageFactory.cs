/*
 * Hands out file-system storage per tenant: each call builds a new FileSystemStorage for the given
 * tenant name, sharing the configuration manager and trace logger given to the constructor.
 */
using Brabefen.Cloud.Core.Server.Interfaces;


namespace Brabefen.Cloud.Core.Server.Storage
{
    public class FileStorageFactory : IFileStorageFactory
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly ITraceEventProvider _logger;

        public FileStorageFactory(IConfigurationManager configurationManager, ITraceEventProvider logger)
        {
            _configurationManager = configurationManager;
            _logger = logger;
        }

        public IFileStorageProvider GetFileStorageProvider(string tenantName)
        {
            return new FileSystemStorage(tenantName, _configurationManager, _logger);
        }
    }
}
