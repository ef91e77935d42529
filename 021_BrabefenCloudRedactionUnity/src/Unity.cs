#define CODE_ANALYSIS

using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Configuration;
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

namespace Brabefen.Cloud.Redaction.Unity
{
    public static class Unity
    {
        static object _lock = new object();
        static IUnityContainer _container;
        public static IUnityContainer Container
        {
            get
            {
                lock (_lock)
                {
                    if (null == _container)
                    {
                        LoadUnityContainer();
                    }
                    return _container;
                }
            }
        }

        // SonarQube -- NO BUG VALIDATED -- https://community.sonarsource.com/t/dispose-resources-issue/5783/10
        // The checker uses CodeAnalysis to find the object that need to be disposed
        // the output of SonarQube is wrong and it dosen't support the RoslynAnalyzer provided by microsoft
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        static void LoadUnityContainer()
        {
            var fileMap = new ExeConfigurationFileMap();
            string uri = Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            fileMap.ExeConfigFilename = Path.Combine(uri, "unity.config");

            var section = (UnityConfigurationSection)ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None).GetSection(UnityConfigurationSection.SectionName);
            _container = new UnityContainer().LoadConfiguration(section);
        }
    }
}
