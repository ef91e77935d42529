// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public class SPFieldCollection : List<SPField>
    {
        /// <summary>Adds a column from its schema XML and returns its internal name.</summary>
        public string AddFieldAsXml(string schemaXml)
        {
            var field = new SPField(schemaXml);
            Add(field);
            return field.InternalName;
        }
    
        // Added for the content backup provider.
        public SPWeb Web { get; set; }
    }
}
