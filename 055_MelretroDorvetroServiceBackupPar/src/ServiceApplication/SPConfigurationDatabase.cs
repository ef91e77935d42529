/*
 * Holds the object read from the public static Local property of a configuration database type
 * supplied at run time. Instance exposes it so SPRestore.RefreshConfigCache can pass it on.
 */
using System.Reflection;

namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
    internal sealed class SPConfigurationDatabase : UnmangedObject
    {        
        private readonly object m_SPConfigurationDatabase;

        internal SPConfigurationDatabase(System.Type configDatabaseType)
        {            
            var configurationDatabase = GetStaticProperty(configDatabaseType, "Local", BindingFlags.Static | BindingFlags.Public);
            m_SPConfigurationDatabase = configurationDatabase;
        }

        internal override object Instance
        {
            get { return m_SPConfigurationDatabase; }
        }
    }
}
