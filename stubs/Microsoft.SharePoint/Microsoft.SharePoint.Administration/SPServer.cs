// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>A server of the farm.</summary>
    public class SPServer : SPPersistedObject
    {
        public SPServer(string name)
        {
            Name = name;
            ServiceInstances = new SPServiceInstanceCollection(this);
        }

        /// <summary>The local farm's server named as this machine, or null.</summary>
        public static SPServer Local
        {
            get { return SPFarm.Local == null ? null : SPFarm.Local.Servers.FirstOrDefault(s => string.Equals(s.Name, Environment.MachineName, StringComparison.OrdinalIgnoreCase)); }
        }

        private string m_address;

        /// <summary>The server's network address; its name unless another was set.</summary>
        public string Address { get { return m_address ?? Name; } set { m_address = value; } }
        public SPServerRole Role { get; set; } = SPServerRole.WebFrontEnd;
        public SPServiceInstanceCollection ServiceInstances { get; private set; }
    }
}
