// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>The stand-in has no resource tables: the message is the key and its arguments.</summary>
    public static class SPResource
    {
        public static string GetString(string name, params object[] values)
        {
            return values == null || values.Length == 0 ? name : name + ": " + string.Join(", ", values);
        }
    }
}
