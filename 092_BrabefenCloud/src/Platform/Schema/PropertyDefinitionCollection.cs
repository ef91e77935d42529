/*
 * Keeps property definitions keyed by Id; adding a second definition with the same Id throws
 * ArgumentException.
 */
namespace Brabefen.Cloud.Platform.Schema
{
    public class PropertyDefinitionCollection : System.Collections.ObjectModel.KeyedCollection<string, IPropertyDefinition>
    {
        protected override string GetKeyForItem(IPropertyDefinition item)
        {
            return item.Id;
        }
    }
}
