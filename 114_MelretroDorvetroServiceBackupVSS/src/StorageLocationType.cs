namespace Melretro.Dorvetro.Service.Backup.VSS
{
    /// <summary>Where a backup set of version 3.5/3.6 was stored; Local is the local file system (StorageDevice.Disk).</summary>
    internal enum StorageLocationType
    {
        Local = 0
    }
}
