/*
 * Serializable pair of a moderation comment and an int status.
 */
using System;

namespace UpgradeObjects.Internal;

[Serializable]
public sealed class UpgradeInternalPBModerationInformation
{
    public string Comment { get; set; }
    public int Status { get; set; }
}
