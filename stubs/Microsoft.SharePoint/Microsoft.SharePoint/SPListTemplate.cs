// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>A list template a web offers: its type, name and base type.</summary>
    public class SPListTemplate
    {
        public SPListTemplate(SPListTemplateType type, string name, SPBaseType baseType)
        {
            Type = type;
            Name = name;
            InternalName = name;
            BaseType = baseType;
        }

        public SPListTemplateType Type { get; private set; }
        public string Name { get; private set; }
        public string InternalName { get; set; }
        public string Description { get; set; }
        public SPBaseType BaseType { get; private set; }
        public Guid FeatureId { get; set; }
        public bool Hidden { get; set; }
    }
}
