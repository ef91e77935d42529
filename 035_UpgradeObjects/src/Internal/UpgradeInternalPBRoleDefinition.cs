/*
 * Serializable role definition with an int Id rather than a Guid, and numeric BasePermissions,
 * Order and RoleType values.
 */
using System;

namespace UpgradeObjects.Internal;

[Serializable]
public sealed class UpgradeInternalPBRoleDefinition
{
    public int Id { get; set; }
    public int BasePermissions { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public int Order { get; set; }
    public int RoleType { get; set; }
}
