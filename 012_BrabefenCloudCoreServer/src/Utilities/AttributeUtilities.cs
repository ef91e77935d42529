using System.Reflection;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public static class AttributeUtilities
    {
        /// <summary>True for a property marked as not stored.</summary>
        public static bool IgnoreProperty(PropertyInfo property)
        {
            return property.IsDefined(typeof(StorageIgnoreAttribute), true);
        }
    }
}
