/*
 * Serializable role assignment: a member identified by an int MemberId and a name, plus its bound
 * role definitions embedded as objects.
 */
using System;
using System.Collections.Generic;

namespace UpgradeObjects.Internal;

[Serializable]
public sealed class UpgradeInternalPBRoleAssignment
{
    public int MemberId { get; set; }
    public string MemberName { get; set; }
    public Guid Parent { get; set; }
    public List<UpgradeInternalPBRoleDefinition> RoleDefinitionBindings { get; set; }
}
