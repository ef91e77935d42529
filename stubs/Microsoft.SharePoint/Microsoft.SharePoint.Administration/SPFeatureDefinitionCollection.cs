// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The feature definitions installed in the farm (a solution's features, while it is deployed).</summary>
    public class SPFeatureDefinitionCollection
    {
        private readonly Dictionary<Guid, SPFeatureDefinition> m_definitions = new Dictionary<Guid, SPFeatureDefinition>();

        /// <summary>The installed definition, or null.</summary>
        public SPFeatureDefinition this[Guid featureId]
        {
            get { SPFeatureDefinition definition; lock (m_definitions) return m_definitions.TryGetValue(featureId, out definition) ? definition : null; }
        }

        internal void Add(SPFeatureDefinition definition) { lock (m_definitions) m_definitions[definition.Id] = definition; }

        internal void Remove(Guid featureId) { lock (m_definitions) m_definitions.Remove(featureId); }
    }
}
