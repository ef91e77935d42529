namespace Brabefen.SharePoint.Adapters
{
    public enum ExternalizationSupport
    {
        None,
        Supported
    }
}
