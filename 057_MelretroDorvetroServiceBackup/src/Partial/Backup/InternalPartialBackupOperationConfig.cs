using Melretro.Dorvetro.Service.Backup.Partial.NativeInterop;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;

namespace Melretro.Dorvetro.Service.Backup.Partial.Backup
{
    /// <summary>
    /// This class extends the public config of a partial operation, so now we can put references to live objects in there
    /// </summary>
	internal sealed class InternalPartialBackupOperationConfig : InternalPartialOperationConfig
	{
		private readonly PBSerializedObjectList<LivePBWebApplication> objectTrees;
        internal PBSerializedObjectList<LivePBWebApplication> ObjectTrees { get { return objectTrees; } }

		internal InternalPartialBackupOperationConfig(PartialBackupOperationConfig backupConfig)
            : base(backupConfig)
		{
			objectTrees = backupConfig.ObjectTrees;
		}
	}
}
