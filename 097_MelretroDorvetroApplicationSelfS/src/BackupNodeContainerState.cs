namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    /// <summary>
    /// ENUM INDICATING WHETHER A BACKUP NODE CONTAINER
    /// IS EMPTY OF FILES, HOLDS FILES, OR IS NOT YET
    /// DETERMINED TO BE EMPTY OR HOLD FILES
    /// </summary>
    public enum BackupNodeContainerState
    {
        Undetermined,
        Empty,
        Full,
        HasBackedUpChildren = Full,
        NoBackedUpChildren = Empty
    }
}
