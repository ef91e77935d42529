using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Configuration;

namespace Brabefen.ContentAnalysis.FileParser.Unity
{
    /// <summary>
    /// The Unity class is responsible for configuring and providing unity container.
    /// </summary>
    public static class Unity
    {
        /// <summary>
        /// The _container.
        /// This is static member since unity container is singleton object
        /// </summary>
        private static IUnityContainer _container;

        /// <summary>
        /// Gets the file parser container.
        /// This method will call LoadUnityContainer method, for the first time _container is null, the unity container is intialized and returned.
        /// For second time _container is intialized and returns _container
        /// </summary>
        /// <value>
        /// The file parser container.
        /// </value>
        public static IUnityContainer Container
        {
            get
            {
                if (_container == null)
                {
                    LoadUnityContainer();
                }

                return _container;
            }
        }

        /// <summary>
        /// LoadUnityContainer method, is called for the first time .this method is responsible for intializing _container from the configuration file.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private static void LoadUnityContainer()
        {
            var fileMap = new ExeConfigurationFileMap();

            // Since the host process path is not the parser library path, hence need to set CodeBase
            string strRoot = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            fileMap.ExeConfigFilename = Path.Combine(strRoot, "unity.config");

            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            UnityConfigurationSection section = (UnityConfigurationSection)config.GetSection("unity");          
            _container = new UnityContainer().LoadConfiguration(section);
        }
    }
}
