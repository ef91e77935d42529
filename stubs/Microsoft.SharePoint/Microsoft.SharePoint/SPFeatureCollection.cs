// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>The features activated at one scope (farm or site collection).</summary>
    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        // Added for the content backup provider.
        public int Count { get { lock (m_features) return m_features.Count; } }
        public IEnumerator<SPFeature> GetEnumerator() { lock (m_features) return new List<SPFeature>(m_features.Values).GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }

        private readonly Dictionary<Guid, SPFeature> m_features = new Dictionary<Guid, SPFeature>();

        /// <summary>The activated feature, or null.</summary>
        public SPFeature this[Guid featureId]
        {
            get { SPFeature feature; lock (m_features) return m_features.TryGetValue(featureId, out feature) ? feature : null; }
        }

        /// <summary>Activates the feature; an active one throws unless <paramref name="force"/> is set.</summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            lock (m_features)
            {
                if (m_features.ContainsKey(featureId) && !force)
                    throw new InvalidOperationException("Feature " + featureId + " is already activated.");
                return m_features[featureId] = new SPFeature(featureId);
            }
        }

        /// <summary>Activates the feature; the stand-in keeps no definitions, so the definition's scope does not matter.</summary>
        public SPFeature Add(Guid featureId, bool force, SPFeatureDefinitionScope featdefScope) { return Add(featureId, force); }

        public SPFeature Add(Guid featureId) { return Add(featureId, false); }

        /// <summary>Deactivates the feature; one that is not active throws.</summary>
        public void Remove(Guid featureId)
        {
            lock (m_features)
                if (!m_features.Remove(featureId))
                    throw new ArgumentException("Feature " + featureId + " is not activated.");
        }
    }

    public class SPFeature
    {
        internal SPFeature(Guid definitionId) { DefinitionId = definitionId; }

        public Guid DefinitionId { get; private set; }
        public SPFeatureDefinition Definition { get; set; }
        public SPFeatureDefinitionScope FeatureDefinitionScope { get; set; } = SPFeatureDefinitionScope.Farm;
        /// <summary>The site collection, web, web application or farm the feature is activated on (set by the host that activates it).</summary>
        public object Parent { get; set; }
    }

    /// <summary>A feature that must be active before the one that depends on it.</summary>
    public class SPFeatureDependency
    {
        public SPFeatureDependency(Guid featureId) { FeatureId = featureId; }
        public Guid FeatureId { get; private set; }
    }

    public class SPFeatureDependencyCollection : List<SPFeatureDependency>
    {
    }

    /// <summary>Where a feature's definition is installed: in the farm, or in a site collection's sandboxed solutions.</summary>
    public enum SPFeatureDefinitionScope
    {
        None = 0, Farm = 1, Site = 2, Web = 3
    }

    public class SPFeatureDefinition
    {
        public string Name { get; set; }
        /// <summary>The sandboxed solution that installed the definition; Guid.Empty for a farm feature.</summary>
        public Guid SolutionId { get; set; }
        public SPFeatureDependencyCollection ActivationDependencies { get; } = new SPFeatureDependencyCollection();
    }
}
