namespace Microsoft.SharePoint.SharePointServer.Administration.Health
{
    // placeholder until the called types are written here; delete then
    internal static class NamespacePlaceholder { }
}
