// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>The definition of a field type, named as in a field's Type attribute.</summary>
    public class SPFieldTypeDefinition
    {
        public SPFieldTypeDefinition(string typeName) { TypeName = typeName; }

        public string TypeName { get; private set; }
    }
}
