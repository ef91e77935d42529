// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>A farm configuration object: id, names, status and property bag, held in memory.</summary>
    public class SPPersistedObject
    {
        private string m_displayName;
        private SPFarm m_farm;

        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string TypeName { get; set; }
        public SPObjectStatus Status { get; set; }
        public Hashtable Properties { get; } = new Hashtable();

        /// <summary>The display name; the name unless another was set.</summary>
        public virtual string DisplayName { get { return m_displayName ?? Name; } set { m_displayName = value; } }

        /// <summary>The farm the object was added to; otherwise the local farm.</summary>
        public SPFarm Farm { get { return m_farm ?? SPFarm.Local; } internal set { m_farm = value; } }

        /// <summary>Commits the object's changes; this in-memory object holds them at once.</summary>
        public virtual void Update() { }
    }
}
