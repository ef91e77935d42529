/*
 * Describes a tenant's named persona map tied to one user role id, stored in the PersonaMaps table
 * under a key made of Id and Tenant together.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Models
{
[SqlTable("PersonaMaps")]
public class PersonaMap : ITenantDataEntity
{
    [SqlKey]
    public Guid Id { get; set; }

    public string Name { get; set; }

    public Guid UserRoleId { get; set; }
    public string CreatedBy { get; set; }
    public string ModifiedBy { get; set; }

    [SqlKey]
    public string Tenant { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? LastModified { get; set; }

    /// <summary>
    /// Marked StorageIgnore, so the mappings are not among this row's stored columns.
    /// </summary>
    [StorageIgnore]
    public List<PersonaMapping> PersonaMappings { get; set; }
}
}
