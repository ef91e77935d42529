using System;
using System.Collections.Generic;
using UpgradeObjects.Internal;
using UpgradeObjects.Lightweight;

namespace UpgradeObjects.Service;

public interface IBackupSetExport : IServiceBase
{
    void EnableLogToDebugFile();

    /// <summary>
    /// Get a Lightweight UpgradePartialBackupSetMetadata from the backup set
    /// </summary>
    /// <param name="backupSetGuid">The GUID of the backup set</param>
    /// <param name="backupSetRoot">The root directory of the backup set</param>
    /// <returns>A Lightweight UpgradePartialBackupSetMetadata from the backup set</returns>
    UpgradePartialBackupSetMetadata GetBackupSetMetadata(Guid backupSetGuid, string backupSetRoot);

    /// <summary>
    /// Get the Lightweight objects from the backup set
    /// </summary>
    /// <param name="backupSetGuid">The GUID of the backup set</param>
    /// <param name="backupSetRoot">The root directory of the backup set</param>
    /// <returns>A mapping between the lightweight object GUID and the object</returns>
    Dictionary<Guid, UpgradePBSerializedObject> GetLightweightObjects(Guid backupSetGuid, string backupSetRoot);

    /// <summary>
    /// Gets a serializable internal object
    /// </summary>
    /// <param name="backupSetGuid">The GUID of the backup set</param>
    /// <param name="backupSetRoot">The root directory of the backup set</param>
    /// <param name="objectId">The GUID of the object to load</param>
    /// <returns>A serializable internal object that was in the backup set</returns>
    UpgradeInternalPBSerializedObject GetInternalObject(Guid backupSetGuid, string backupSetRoot, Guid objectId);

    /// <summary>
    /// Shuts down the service
    /// </summary>
    void ShutdownService();

    /// <summary>
    /// Gets backup operation required data from the object tree buffer
    /// </summary>
    /// <param name="objectTree">The object tree buffer</param>
    /// <returns>Backup operation required data</returns>
    List<UpgradePBWebApplication> GetBackupOperationUpgradeObjectTree(byte[] objectTree);

    /// <summary>
    /// Gets restore operation required data from the object tree buffer
    /// </summary>
    /// <param name="objectTree">The object tree buffer</param>
    /// <returns>Restore operation required data</returns>
    List<UpgradePBSerializedObject> GetRestoreOperationUpgradeObjectTree(byte[] objectTree);

    /// <summary>
    /// Gets backup request required data from the object tree buffer
    /// </summary>
    /// <param name="objectTree">The object tree buffer</param>
    /// <returns>Backup request required data</returns>
    Dictionary<string, object> GetBackupRequestUpgradeObjectTree(byte[] objectTree);

    /// <summary>
    /// Gets restore request required data from the object tree buffer
    /// </summary>
    /// <param name="objectTree">The object tree buffer</param>
    /// <returns>Restore request required data</returns>
    Dictionary<string, object> GetRestoreRequestUpgradeObjectTree(byte[] objectTree);

    /// <summary>
    /// Gets file's binary data
    /// </summary>
    /// <param name="backupSetDirectory">The backup set directory</param>
    /// <param name="webGuid">The web GUID</param>
    /// <param name="pbFile">The object that represents the file</param>
    /// <returns>File's binary data</returns>
    byte[] GetFileBinaryData(String backupSetDirectory, Guid webGuid, UpgradeIArchivableObject pbFile);
}
