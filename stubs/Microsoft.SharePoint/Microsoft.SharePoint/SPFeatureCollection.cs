// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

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
        private readonly object m_parent;

        /// <summary>The features activated on the site collection given (null: on a web or the farm).</summary>
        internal SPFeatureCollection(object parent = null) { m_parent = parent; }

        /// <summary>The activated feature, or null.</summary>
        public SPFeature this[Guid featureId]
        {
            get { SPFeature feature; lock (m_features) return m_features.TryGetValue(featureId, out feature) ? feature : null; }
        }

        /// <summary>Activates the feature; an active one throws unless <paramref name="force"/> is set. A feature whose definition
        /// the farm holds (installed by a deployed solution) is activated as SharePoint does: its list instances are made in
        /// the site collection's root web, then its receiver's FeatureActivated runs.</summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            lock (m_features)
                if (m_features.ContainsKey(featureId) && !force)
                    throw new InvalidOperationException("Feature " + featureId + " is already activated.");
            SPFeatureDefinition definition = SPFarm.Local == null ? null : SPFarm.Local.FeatureDefinitions[featureId];
            var feature = new SPFeature(featureId) { Definition = definition, Parent = m_parent };
            if (definition != null)
            {
                SPWeb web = m_parent is SPSite ? ((SPSite)m_parent).RootWeb : null;
                foreach (XElement list in web == null ? new XElement[0] : definition.Elements.Descendants("ListInstance"))
                {
                    string url = ((string)list.Attribute("Url")).Trim('/');
                    if (web.Lists.Cast<SPList>().Any(l => string.Equals(l.RootFolder.Url, url, StringComparison.OrdinalIgnoreCase))) continue;
                    SPList spList = web.Lists[web.Lists.Add((string)list.Attribute("Title"), (string)list.Attribute("Description"), url,
                        null, (int?)list.Attribute("TemplateType") ?? 100, "100")];
                    foreach (XElement field in list.Elements("Field")) spList.Fields.AddFieldAsXml(field.ToString(SaveOptions.DisableFormatting));
                }
                SPFeatureReceiver receiver = definition.NewReceiver();
                if (receiver != null) receiver.FeatureActivated(new SPFeatureReceiverProperties { Feature = feature, Definition = definition });
            }
            lock (m_features) return m_features[featureId] = feature;
        }

        /// <summary>Activates the feature; the definition's scope does not matter here.</summary>
        public SPFeature Add(Guid featureId, bool force, SPFeatureDefinitionScope featdefScope) { return Add(featureId, force); }

        public SPFeature Add(Guid featureId) { return Add(featureId, false); }

        /// <summary>Deactivates the feature (its receiver's FeatureDeactivating runs first); one that is not active throws.</summary>
        public void Remove(Guid featureId)
        {
            SPFeature feature = this[featureId];
            if (feature == null) throw new ArgumentException("Feature " + featureId + " is not activated.");
            SPFeatureReceiver receiver = feature.Definition == null ? null : feature.Definition.NewReceiver();
            if (receiver != null) receiver.FeatureDeactivating(new SPFeatureReceiverProperties { Feature = feature, Definition = feature.Definition });
            lock (m_features) m_features.Remove(featureId);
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

    /// <summary>A feature's definition: a solution's manifest holds it as a Feature element (Id, Title, ReceiverAssembly,
    /// ReceiverClass; its ListInstance elements, each with Title, Url, TemplateType and the list's Field elements).</summary>
    public class SPFeatureDefinition
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string ReceiverAssembly { get; set; }
        public string ReceiverClass { get; set; }
        /// <summary>The Feature element of the solution's manifest.</summary>
        internal XElement Elements { get; set; }

        /// <summary>A new instance of the feature's receiver class, or null for a feature without one.</summary>
        internal SPFeatureReceiver NewReceiver()
        {
            if (string.IsNullOrEmpty(ReceiverClass)) return null;
            return (SPFeatureReceiver)Activator.CreateInstance(Type.GetType(ReceiverClass + ", " + ReceiverAssembly, true));
        }

        /// <summary>The sandboxed solution that installed the definition; Guid.Empty for a farm feature.</summary>
        public Guid SolutionId { get; set; }
        public SPFeatureDependencyCollection ActivationDependencies { get; } = new SPFeatureDependencyCollection();
    }
}
