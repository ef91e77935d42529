/*
 * Opens a storage session for the configured storage type, throwing NotSupportedException for
 * types it does not handle.
 */
using Melretro.IO;
using Melretro.IO.TSM;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Licensing;
using Melretro.Dorvetro.Shared.Service.Backup;
using System;
namespace Melretro.Dorvetro.Service.Backup
{
	public static class StorageSessionFactory
	{
        public static StorageSession InitializeStorageSession(StorageOptions storageOptions, bool persistentTsmSession = false)
        {
            switch (storageOptions.StorageType)
            {
                case StorageDevice.Disk:
                case StorageDevice.RemoteFileSystem:
                case StorageDevice.SharedFolder:
                    return StorageSession.InitializeStorageSession(storageOptions);
                case StorageDevice.Tsm:
                    // IbmTsm sessions need TsmStorageOptions. The client options file path from
                    // the service settings is written into the caller's options object before
                    // opening, and only this branch passes persistentTsmSession on; IbmTsm with
                    // other options throws NotSupportedException.
                    if (storageOptions as TsmStorageOptions != null)
                    {
                        (storageOptions as TsmStorageOptions).TsmClientOptionsFilePath = BackupServer.Instance.ServiceConfig.TsmClientOptionsFilePath;
                        return StorageSession.InitializeStorageSession(storageOptions, persistentTsmSession);
                    }
                    else
                    {
                        throw new NotSupportedException();
                    }
                default:
                    throw new NotSupportedException();
            }
        }
	}
}
