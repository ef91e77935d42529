using System;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Platform.Kernel
{
    [SqlTable("Connections")]
    public class CloudConnection : ITenantDataEntity, ICloudConnection
    {
        #region Implementation of ITenantDataEntity

        /// <summary>
        /// (Optional) Tenant lineage.
        /// </summary>
        /// <remarks>
        /// This is a string that can hold anything and is delimited by slashes. The lineage shows the relationship of a tenant and it's hierarchy.
        /// e.g. SharePointOnline
        /// e.g. SharePointOnline/Dropbox
        /// e.g. Dropbox/SharePointOnline
        /// <see cref="ITenantDataEntity"/>
        /// </remarks>
        public string Tenant { get; set; }

        /// <summary>
        /// Time of when this object came into the world.
        /// </summary>
        public DateTime? Created { get; set; }

        /// <summary>
        /// The last time this object was modified.
        /// </summary>
        public DateTime? LastModified { get; set; }

        /// <summary>
        /// Unique identifier for this entity (GUID).
        /// </summary>
        [SqlKey]
        public Guid Id { get; set; }

        #endregion

        #region Implementation of ICloudConnection

        /// <summary>
        /// Access token. Transient!
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// Access token allowed to obtain a new access token. Transient!
        /// </summary>
        public string RefreshToken { get; set; }

        /// <summary>
        /// Checks if the key from the token is expired.
        /// </summary>
        [StorageIgnore]
        public bool IsExpired
        {
            get { return DateTime.Compare(ExpiryDate.ToUniversalTime(), DateTime.UtcNow) < 0; }
            set { }
        }

        /// <summary>
        /// When a key is no longer valid.
        /// </summary>
        public DateTime ExpiryDate { get; set; }

        /// <summary>
        /// Who gave us the key (should be connection GUID for demo purposes).
        /// </summary>
        public Guid Issuer { get; set; }

        /// <summary>
        /// Who should use the key.
        /// </summary>
        public string Owner { get; set; }

        /// <summary>
        /// Give ourselves a little note to remember what this token is used for.
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// Friendly name of resource.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// API service resource (activated) for making requests against.
        /// </summary>
        /// <remarks>
        /// Required for GrantAccess connections.
        /// Required for ClientCredentials connections.
        /// Required for Integrated Forms connections.
        /// </remarks>
        public string ResourceUri { get; set; }

        /// <summary>
        /// The platform/system propvider type
        /// </summary>
        public PlatformType Platform { get; set; }

        private Dictionary<string, string> _properties = new Dictionary<string, string>();

        /// <summary>
        /// Things like userID and apiKey can go here.
        /// </summary>
        public IDictionary<string, string> Properties
        {
            get { return _properties; }
            set { _properties = new Dictionary<string, string>(value); }
        }

        /// <summary>
        /// Scoped to the tenant of the connection assigned to the user.
        /// </summary>
        public bool TenantScoped { get; set; }

        /// <summary>
        /// Whether or not this is a collaborative connection.
        /// </summary>
        public bool SharedConnection { get; set; }

        private List<Guid> _sharedWith = new List<Guid>();

        /// <summary>
        /// A list of role Guids that this connection is available to.
        /// </summary>
        public IEnumerable<Guid> SharedWith { get { return _sharedWith; } private set { _sharedWith = (List<Guid>)value; } }

        /// <summary>
        /// Whether or not this connection is flagged as Inactive.
        /// </summary>
        public bool Inactive { get; set; }

        /// <summary>
        /// Whether or not this connection is incomplete.
        /// </summary>
        public bool Incomplete { get; set; }

        int ICloudConnection.Platform
        {
            get { return (int)Platform; }
            set { Platform = (PlatformType)value; }
        }

        #endregion

        #region Public Methods

        public CloudConnection()
        {
            Reset();
        }

        /// <summary>
        /// Remove state data and reset the object.
        /// </summary>
        public virtual void Reset()
        {
            AccessToken = string.Empty;
            RefreshToken = string.Empty;
            ExpiryDate = DateTime.MinValue;
        }

        /// <summary>
        /// returns Url without any path information. If no, or unknown platform, info is available, return ResourceUrl.
        /// </summary>
        /// <returns></returns>
        public string GetRootUrl()
        {
            switch (Platform)
            {
                case PlatformType.Box:
                    return "https://app.box.com";
                case PlatformType.Dropbox:
                    return "https://dropbox.com";
                case PlatformType.GoogleDrive:
                    return "https://drive.google.com";
                case PlatformType.Outlook:
                    return "https://outlook.office365.com/owa/";
                default:
                    return ResourceUri;
            }
        }

        public void AddSharedRole(Guid roleId)
        {
            if (!_sharedWith.Contains(roleId))
            {
                _sharedWith.Add(roleId);
            }
        }

        public void RemoveSharedRole(Guid roleId)
        {
            if (_sharedWith.Contains(roleId))
            {
                _sharedWith.Remove(roleId);
            }
        }

        public void ClearSharedRoles()
        {
            if (_sharedWith != null)
            {
                _sharedWith.Clear();
            }
            else
            {
                _sharedWith = new List<Guid>();
            }
        }

        #endregion
    }
}
