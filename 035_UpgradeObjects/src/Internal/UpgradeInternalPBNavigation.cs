/*
 * Serializable navigation set: one Home node plus QuickLaunch and TopNavigationBar lists of
 * UpgradeInternalPBNavigationNode trees, with a UseShared flag.
 */
using System;
using System.Collections.Generic;

namespace UpgradeObjects.Internal;

[Serializable]
public sealed class UpgradeInternalPBNavigation : UpgradeInternalPBSerializedObject
{
    public bool UseShared { get; set; }
    public UpgradeInternalPBNavigationNode Home { get; set; }
    public List<UpgradeInternalPBNavigationNode> QuickLaunch { get; set; }
    public List<UpgradeInternalPBNavigationNode> TopNavigationBar { get; set; }
}
