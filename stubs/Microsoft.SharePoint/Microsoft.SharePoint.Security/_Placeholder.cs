namespace Microsoft.SharePoint.Security
{
    // placeholder until the called types are written here; delete then
    internal static class NamespacePlaceholder { }
}
