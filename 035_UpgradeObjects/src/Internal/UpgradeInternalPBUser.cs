/*
 * Serializable user record whose identity is the int Id inherited from UpgradeInternalPBMember,
 * not a Guid. Sid and LoginName are plain strings.
 */
using System;

namespace UpgradeObjects.Internal;

[Serializable]
public sealed class UpgradeInternalPBUser : UpgradeInternalPBMember
{
    public string Sid { get; set; }
    public string LoginName { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public string Notes { get; set; }
    public bool IsSiteAdmin { get; set; }
}
