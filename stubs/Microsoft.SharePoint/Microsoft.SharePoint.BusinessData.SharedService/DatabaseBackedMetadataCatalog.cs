// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;
using Microsoft.SharePoint.BusinessData.MetadataModel;

namespace Microsoft.SharePoint.BusinessData.SharedService
{
    public class DatabaseBackedMetadataCatalog : IMetadataCatalog
    {
        public List<Entity> Entities { get; } = new List<Entity>();

        public INamespacedEntityDictionaryDictionary GetEntities(string wildcardedName)
        {
            var pattern = "^" + Regex.Escape(wildcardedName).Replace(@"\*", ".*") + "$";
            var result = new NamespacedEntityDictionaryDictionary();
            foreach (var entity in Entities.Where(e => Regex.IsMatch(e.Name, pattern, RegexOptions.IgnoreCase)))
            {
                INamedEntityDictionary named;
                if (!result.TryGetValue(entity.Namespace, out named)) result.Add(entity.Namespace, named = new NamedEntityDictionary());
                named.Add(entity.Name, entity);
            }
            return result;
        }

        /// <exception cref="ArgumentException">No entity has that namespace and name.</exception>
        public IEntity GetEntity(string entityNamespace, string entityName)
        {
            var entity = Entities.FirstOrDefault(e => e.Namespace == entityNamespace && e.Name == entityName);
            if (entity == null) throw new ArgumentException(string.Format("No entity {0} in namespace {1}.", entityName, entityNamespace));
            return entity;
        }
    }
}
