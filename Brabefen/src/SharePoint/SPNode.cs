using Brabefen.SharePoint.Adapters;

namespace Brabefen.SharePoint
{
    /// <summary>A node reached through a SharePoint adapter.</summary>
    public interface SPNode
    {
        SharePointAdapter Adapter { get; }
    }
}
