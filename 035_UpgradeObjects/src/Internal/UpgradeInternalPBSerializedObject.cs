/*
 * Abstract serializable base that gives many objects a Guid Id, two names and a nullable Selected
 * state.
 */
using System;

namespace UpgradeObjects.Internal;

[Serializable]
public abstract class UpgradeInternalPBSerializedObject
{
    public bool? Selected { get; set; }
    public bool SelectedAllowed { get; set; }
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
}
