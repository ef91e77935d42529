// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public enum ScriptSafeExternalEmbedding
    {
        None = 0, AllowedDomains = 1, All = 2
    }
}
