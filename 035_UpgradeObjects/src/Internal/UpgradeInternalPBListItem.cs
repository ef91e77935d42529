/*
 * Serializable list item data. Properties and FieldValues are non-generic Hashtables, so their
 * values come back as object and must be cast. These and the other collections start as null until
 * assigned.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace UpgradeObjects.Internal;

[Serializable]
public sealed class UpgradeInternalPBListItem : UpgradeInternalPBItem
{
    public int FileSystemObjectType { get; set; }
    public Hashtable Properties { get; set; }
    public Hashtable FieldValues { get; set; }
    public List<UpgradeInternalPBRoleAssignment> RoleAssignments { get; set; }
    public bool HasUniqueRoleAssignments { get; set; }
    public List<string> Attachments { get; set; }
    public string WebRelativeUrl { get; set; }
    public UpgradeInternalPBModerationInformation ModerationInformation { get; set; }
    public bool MissingRequiredFields { get; set; }
    public string WebRelativeFolderUrl { get; set; }
}
