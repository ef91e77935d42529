using Brabefen.StorageCommon;
using Brabefen.AmazonAdapter;

namespace Brabefen.Storage
{
    /// <summary>
    /// A class for creating instances of the AmazonStorage and AmazonConnectionData class.
    /// </summary>
    internal class StorageFactory : IStorageFactory
    {
        private static readonly IStorageFactory instance = new StorageFactory();


        public static IStorageFactory Instance { get { return instance; } }

        private StorageFactory()
        {
        }

        /// <summary>
        /// Creates and returns a new AmazonStorage instance.
        /// </summary>
        /// <returns></returns>
        public IStorage CreateInstance()
        {
            return new AmazonStorage();
        }

        /// <summary>
        /// Creates and returns a new IConnectionData instance.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <returns></returns>
        public IConnectionData CreateConnectionData(string connectionString)
        {
            return new AmazonConnectionData(connectionString);
        }

        #region IStorageFactory Members

        /// <summary>
        /// Gets the connection string template.
        /// </summary>
        public string ConnectionStringTemplate
        {
            get { return AmazonConnectionData.ConnectionStringTemplate; }
        }

        #endregion
    }
}
