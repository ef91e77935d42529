// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
namespace Microsoft.BusinessData.MetadataModel
{
    public enum MethodInstanceType
    {
        Finder,
        SpecificFinder
    }
}
