/*
 * Describes a stored object that IBackupSetExport.GetFileBinaryData receives to return file bytes.
 */
using System;

namespace UpgradeObjects.Internal;

public interface UpgradeIArchivableObject
{
    String Name { get; set; }
    long WriteBlock { get; set; }
    int WriteBlockPosition { get; set; }
    long Length { get; set; }
}
