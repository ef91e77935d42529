// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public class SPRoleDefinitionBindingCollection : System.Collections.Generic.List<SPRoleDefinition>
    {
        /// <summary>Removes every permission level from the assignment.</summary>
        public void RemoveAll() { Clear(); }
    }
}
