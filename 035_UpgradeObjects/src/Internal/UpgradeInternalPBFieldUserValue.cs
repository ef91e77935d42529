/*
 * Serializable user field value holding OriginalValue, PrincipalName and an IsGroup flag, plus the
 * inherited base properties.
 */
using System;

namespace UpgradeObjects.Internal;

[Serializable]
public sealed class UpgradeInternalPBFieldUserValue : UpgradeInternalPBSerializedObject
{
    public string OriginalValue { get; set; }
    public string PrincipalName { get; set; }
    public bool IsGroup { get; set; }
}
