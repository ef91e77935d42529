namespace Brabefen.SharePoint.Adapters
{
    /// <summary>Hands out the reader of an adapter.</summary>
    public static class SharePointReader
    {
        public static ISharePointReader GetSharePointReader(SharePointAdapter adapter)
        {
            return adapter as ISharePointReader;
        }
    }
}
