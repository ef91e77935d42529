/*
 * Serializable quota record. QuotaId is a ushort, which caps ids at 65535, and the storage levels
 * are 64-bit longs.
 */
using System;

namespace UpgradeObjects.Internal;

[Serializable]
public sealed class UpgradeInternalPBQuota
{
    public int InvitedUserMaximumLevel { get; set; }
    public ushort QuotaId { get; set; }
    public string QuotaTemplateName { get; set; }
    public long StorageMaximumLevel { get; set; }
    public long StorageWarningLevel { get; set; }
}
