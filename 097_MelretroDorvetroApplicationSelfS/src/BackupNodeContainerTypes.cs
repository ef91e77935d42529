namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    /// <summary>
    /// ENUM INDICATING TYPE OF BACKUP NODE CONTAINER
    /// (WEB, LIBRARY, OR FOLDER) OR THE SPECIAL CASE
    /// OF AN OVERSIZE LIBRARY
    /// </summary>
    public enum BackupNodeContainerTypes
    {
        Web,
        Site = Web,
        DocumentLibrary,
        Folder,
        OversizeLibrary
    }
}
