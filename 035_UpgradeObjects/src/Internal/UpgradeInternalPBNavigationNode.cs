/*
 * Serializable navigation node that forms a tree through Children, carrying both an int NodeId and
 * the inherited Guid Id. IsVisible is nullable, so an unset value differs from false.
 */
using System;
using System.Collections.Generic;

namespace UpgradeObjects.Internal;

[Serializable]
public sealed class UpgradeInternalPBNavigationNode : UpgradeInternalPBSerializedObject
{
    public int NodeId { get; set; }
    public string Title { get; set; }
    public string Url { get; set; }
    public string RelativeUrl { get; set; }
    public bool IsExternal { get; set; }
    public bool? IsVisible { get; set; }
    public List<UpgradeInternalPBNavigationNode> Children { get; set; }
}
