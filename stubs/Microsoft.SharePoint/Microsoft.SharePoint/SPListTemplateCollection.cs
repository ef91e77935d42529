// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>The list templates of a web.</summary>
    public class SPListTemplateCollection : List<SPListTemplate>
    {
        /// <summary>The template with this name.</summary>
        /// <exception cref="ArgumentException">No template has the name.</exception>
        public SPListTemplate this[string name]
        {
            get
            {
                SPListTemplate template = Find(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                if (template == null) throw new ArgumentException("Value does not fall within the expected range.", "name");
                return template;
            }
        }

        /// <summary>The templates of a team site (STS): the built-in list and library types.</summary>
        internal static SPListTemplateCollection TeamSite()
        {
            var templates = new SPListTemplateCollection();
            foreach (SPListTemplateType type in Enum.GetValues(typeof(SPListTemplateType)))
                templates.Add(new SPListTemplate(type, type.ToString(), SPListCollection.BaseTypeOf((int)type)));
            return templates;
        }
    }
}
