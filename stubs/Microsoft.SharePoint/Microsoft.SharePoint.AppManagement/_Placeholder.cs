// Plain stand-in for SharePoint's server object model: keeps the namespace Microsoft.SharePoint.AppManagement that callers import while they call none of its types.
namespace Microsoft.SharePoint.AppManagement
{
    // placeholder until the called types are written here; delete then
    internal static class NamespacePlaceholder { }
}
