// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Globalization;

namespace Microsoft.SharePoint.Workflow
{
    public class SPWorkflowAssociationCollection : System.Collections.Generic.List<SPWorkflowAssociation>
    {
        /// <summary>The association with this ID, or null.</summary>
        public SPWorkflowAssociation this[Guid associationId] { get { return Find(a => a.Id == associationId); } }

        /// <summary>The association with this name (compared in the culture's way), or null.</summary>
        public SPWorkflowAssociation GetAssociationByName(string name, CultureInfo cultureInfo)
        {
            return Find(a => string.Compare(a.Name, name, true, cultureInfo ?? CultureInfo.InvariantCulture) == 0);
        }
    }
}
