// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>A language installed on the farm.</summary>
    public class SPLanguage
    {
        public SPLanguage(int lcid) { LCID = lcid; DisplayName = System.Globalization.CultureInfo.GetCultureInfo(lcid).DisplayName; }
        public int LCID { get; private set; }
        public string DisplayName { get; private set; }
    }

    public class SPLanguageCollection : System.Collections.Generic.List<SPLanguage>
    {
    }
}
