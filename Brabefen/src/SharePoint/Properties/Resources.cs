namespace Brabefen.SharePoint.Properties
{
    /// <summary>Texts the SharePoint UI shows.</summary>
    public static class Resources
    {
        public static string Host_Name_Invalid_Warning
        {
            get { return "The host name is not valid for this connection; the connection keeps its server name."; }
        }
    }
}
