/*
 * Plain settable descriptions of a platform property, with a generic variant that adds a typed
 * default value.
 */
namespace Brabefen.Cloud.Platform.Schema
{
    public class PropertyDefinition : IPropertyDefinition
    {
        public string Id { get; set; }
        public string LocalName { get; set; }
        public string DisplayName { get; set; }
        public string QueryName { get; set; }
        public string Description { get; set; }
        public string LocalTypeName { get; set; }
        public Updatability Updatability { get; set; }
        /// <summary>
        /// These flags start as null when unset, while IsHidden starts as false.
        /// </summary>
        public bool? IsRequired { get; set; }
        public bool? IsQueryable { get; set; }
        public bool? IsOrderable { get; set; }
        public bool? IsOpenChoice { get; set; }
        public bool IsHidden { get; set; }
        public Cardinality Cardinality { get; set; }
        public ValueChoiceType ChoiceType { get; set; }
        public PropertyType PropertyType { get; set; }
    }

    public class PropertyDefinition<T> : PropertyDefinition, IPropertyDefinition<T>
    {
        /// <summary>
        /// If never assigned, it holds default(T), for example 0 for int or null for a reference
        /// type.
        /// </summary>
        public T DefaultValue { get; set; }
    }
}
