// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using Microsoft.BusinessData.MetadataModel.Collections;

namespace Microsoft.BusinessData.MetadataModel
{
    public interface IMetadataCatalog
    {
        /// <summary>Entities whose name matches the pattern (* matches any text), by namespace then name.</summary>
        INamespacedEntityDictionaryDictionary GetEntities(string wildcardedName);
        IEntity GetEntity(string entityNamespace, string entityName);
    }
}
