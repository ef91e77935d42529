/*
 * Builds the Unity container lazily on first access from ServiceUnity.config in a Unity folder
 * beside the executing assembly; JobManager resolves jobs from it by job code name.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Configuration;

namespace Brabefen.ContentAnalysis.SupportService.Jobs.Unity
{
    /// <summary>
    /// Class for handling Mapping, during Job generation
    /// </summary> 
    public static class Unity
    {
        private static IUnityContainer _container;

        public static IUnityContainer Container
        {
            get
            {
                // The container is cached in _container, so the config file is not read again once
                // it is set.
                if (_container == null)
                {
                    LoadUnityContainer();
                }

                return _container;
            }
        }

        /// <summary>
        /// Loads the unity container.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private static void LoadUnityContainer()
        {
            var configFileMap = new ExeConfigurationFileMap();
            // CodeBase is a file URI, so it is turned into a local path before its directory is
            // taken; an assembly at bin\Jobs.dll yields bin\Unity\ServiceUnity.config.
            var directory = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            configFileMap.ExeConfigFilename = Path.Combine(directory, "Unity", "ServiceUnity.config");
            var section = (UnityConfigurationSection)ConfigurationManager.OpenMappedExeConfiguration(configFileMap,  ConfigurationUserLevel.None).GetSection("unity");
            var newContainer = new UnityContainer();
            _container = newContainer.LoadConfiguration(section);
        }
    }
}
