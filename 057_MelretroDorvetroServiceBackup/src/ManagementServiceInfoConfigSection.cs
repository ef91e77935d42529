/*
 * Binds a required "infos" configuration section to a collection of entries, each holding a server
 * name and a TCP port, through System.Configuration's element machinery. When the section loads,
 * the collection builds each entry and keys it by server name, so Add and Remove both work on that
 * name.
 */
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;

using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup
{
    class ManagementServiceInfoConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("infos", IsRequired = true)]
        public ManagementServiceInfoElementCollection ManagementServiceInfos
        {
            // The "as" cast yields null instead of throwing if the stored value is not this
            // collection type.
            get { return base["infos"] as ManagementServiceInfoElementCollection; }
            set { base["infos"] = value; }
        }
    }

    [SuppressMessage("Microsoft.Maintainability", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Specified in documentation to not need to be disposable (only the typesThatOwnDisposableFieldsShouldBeDisposable type needs to be disposable)")]
    public class ManagementServiceInfoElement : ConfigurationElement
    {
        [ConfigurationProperty("serverName", IsRequired=true)]
        public string ServerName
        {
            get{return (String)base["serverName"];}
            set{base["serverName"] = value;}
        }

        /// <summary>
        /// Accepts 0 through 65535 inclusive, because ExcludeRange is false; a value such as 70000
        /// fails validation on load.
        /// </summary>
        [ConfigurationProperty("tcpPort", IsRequired = true)]
        [IntegerValidator(MinValue = 0, MaxValue = 65535, ExcludeRange = false)]
        public int TcpPort
        {
            get { return (int)base["tcpPort"]; }
            set { base["tcpPort"] = value; }
        }
    }

    public class ManagementServiceInfoElementCollection : ConfigurationElementCollection
    {
        protected override System.Configuration.ConfigurationElement CreateNewElement()
        {
            return new ManagementServiceInfoElement();
        }

        protected override object GetElementKey(System.Configuration.ConfigurationElement element)
        {
            // Entries with the same server name share one key.
            return ((ManagementServiceInfoElement)element).ServerName;
        }

        public void Add(ManagementServiceInfoElement info)
        {
            this.BaseAdd(info);
        }

        public void Remove(ManagementServiceInfoElement info)
        {
            // Removes by name, so an entry with an equal ServerName is removed even if it is a
            // different instance.
            this.BaseRemove (info.ServerName);
        }

    }
}
