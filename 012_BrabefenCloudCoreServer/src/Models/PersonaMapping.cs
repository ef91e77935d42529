/*
 * One row of the PersonaMappings table, holding a user name for each of several services and
 * linked to a PersonaMap through PersonaMapId, with Id, PersonaMapId and Tenant together forming
 * its key.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;

namespace Brabefen.Cloud.Core.Server.Models
{
    [SqlTable("PersonaMappings")]
public class PersonaMapping : ITenantDataEntity
{
    public PersonaMapping()
    {
        this.Reset();
        // Assigned after Reset, which leaves Id alone, so each new mapping gets a fresh Guid.
        this.Id = Guid.NewGuid();
    }

    [SqlKey]
    public Guid Id { get; set; }

    [SqlKey]
    public Guid PersonaMapId { get; set; }

    public string BrabefenUser { get; set; }

    public string OneDriveUser { get; set; }

    public string BoxUser { get; set; }

    public string YammerUser { get; set; }

    public string DropBoxUser { get; set; }

    public string GoogleUser { get; set; }

    public string ExchangeOnlineUser { get; set; }

    public string SharePointOnlineUser { get; set; }

    [SqlKey]
    public string Tenant { get; set; }

    public DateTime? Created { get; set; }
    public DateTime? LastModified { get; set; }


    /// <summary>
    /// Sets Tenant and every user column to empty strings and both timestamps to null, but keeps Id
    /// and PersonaMapId.
    /// </summary>
    public void Reset()
    {
        this.Tenant = string.Empty;

        this.BrabefenUser = string.Empty;
        this.OneDriveUser = string.Empty;
        this.BoxUser = string.Empty;
        this.YammerUser = string.Empty;
        this.DropBoxUser = string.Empty;
        this.GoogleUser = string.Empty;
        this.ExchangeOnlineUser = string.Empty;
        this.SharePointOnlineUser = string.Empty;

        this.Created = null;
        this.LastModified = null;
    }
}
}
