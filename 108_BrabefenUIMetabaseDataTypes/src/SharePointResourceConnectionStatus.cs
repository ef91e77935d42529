/*
 * Four states of a SharePoint resource connection check, unchecked through invalid.
 */
namespace Brabefen.UI.Metabase.DataTypes
{
    public enum SharePointResourceConnectionStatus
    {
        Unchecked,
        Checking,
        Valid,
        Invalid
    }
}
