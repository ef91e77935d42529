/*
 * Holds a stored OAuth2 connection: its tokens and their expiry, the issuer and platform that
 * produced them, free-form properties and the roles it is shared with. FromJson builds a new
 * connection from an issuer's token response. IsExpired is computed from ExpiryDate on each read
 * rather than stored. Reset, run by the constructor, empties both tokens and sets the expiry to
 * DateTime.MinValue, so a fresh instance counts as expired. GetRootUrl picks a fixed address for
 * known platform types and otherwise falls back to ResourceUri.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;
using Newtonsoft.Json;
using Debugs = System.Diagnostics.Debugger;

namespace Brabefen.Cloud.Core.Server
{
    /// <summary>
    /// Implements OAuth2 Cloud Connection
    /// </summary>
    [SqlTable("Connections")]
    public class CloudConnection : SimpleTenantDataEntity, ICloudConnection
    {
        private String _accessToken;

        private String _refreshToken;

        /// <summary>
        /// Backs ExpiryDate and IsExpired; an expiry earlier than UtcNow, after conversion to
        /// universal time, reads as expired.
        /// </summary>
        private DateTime _expiryDate;

        /// <summary>
        /// Unique identity of the ConnectionManager
        /// </summary>
        [SqlKey]
        public Guid Id { get; set; }

        /// <summary>
        /// Access Token of ConnectionManager, exposed to the API
        /// </summary>
        public string AccessToken {  
            get {return _accessToken;}
            set {  _accessToken = value; }
        }

        /// <summary>
        /// Refresh token of ConnectionManager, exposed to the API
        /// </summary>
        public string RefreshToken {
            get { return _refreshToken; }
            set { _refreshToken = value; }
        }

        /// <summary>
        /// Identifies if the ConnectionManager access token has expired, NOTE: the set accessors is only used to facilitate deserialization
        /// </summary>
        [StorageIgnore]
        public bool IsExpired { get { return DateTime.Compare(_expiryDate.ToUniversalTime(), System.DateTime.UtcNow) < 0 ; } set { } }

        /// <summary>
        /// Exposes the expiry date for the ConnectionManager access token
        /// </summary>
        public DateTime ExpiryDate { get { return _expiryDate; } set { _expiryDate = value; } }

        /// <summary>
        /// Identifies from which provider the CloudConnection token can be issued.
        /// </summary>
        public Guid Issuer { get; set; }

        public String Owner { get; set; }

        public String Note { get; set; }

        public String Name { get; set; }

        public String ResourceUri { get; set; }

        /// <summary>
        /// Holds a PlatformType value as an int; GetRootUrl casts it back.
        /// </summary>
        public int Platform { get; set; }

        public IDictionary<String, String> Properties
        {
            get { return _properties; }
            // The setter copies into a new dictionary, so later changes to the passed-in one are
            // not seen; a null value throws from the Dictionary constructor.
            set { _properties = new Dictionary<string, string>(value); }
        }

        public Boolean TenantScoped { get; set; }

        public Boolean SharedConnection { get; set; }

        public IEnumerable<Guid> SharedWith
        {
            get { return _sharedWith; }
            // Stores the given sequence by cast, without copying; it must be a List<Guid>, and a
            // null leaves _sharedWith null, which ClearSharedRoles handles.
            private set { _sharedWith = (List<Guid>)value; }
        }

        public bool Inactive { get; set; }

        /// <summary>
        /// Indicates if this connection is missing the required metadata.
        /// </summary>
        public bool Incomplete { get; set; }

        private Dictionary<string, string> _properties = new Dictionary<string, string>();

        private List<Guid> _sharedWith = new List<Guid>();

        public CloudConnection()
        {
            Reset();
        }

        /// <summary>
        /// Resets the CloudConnection entity
        /// </summary>
        public virtual void Reset()
        {
            _accessToken = string.Empty;
            _refreshToken = string.Empty;
            _expiryDate = DateTime.MinValue;
        }

        internal static CloudConnection FromJson(string json, ICloudConnectionIssuer issuer)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();


            // The response body is read into a name-to-value dictionary.
            var values = serializer.Deserialize<Dictionary<string, object>>(json);

            // An error field stops parsing; error_description is added to the message when
            // present.
            if (values.ContainsKey("error"))
                throw new InvalidDataException(String.Format("Token Response Error: {0} Detail: {1}", values["error"], values.ContainsKey("error_description") ? values["error_description"] : null));

            // without an expiry, the token is treated as never expiring
            DateTime dateExpired = new DateTime(2099, 1, 1, 0, 0, 0);

            // expires_in counts seconds from now, e.g. 3600 sets the expiry one hour after UtcNow.
            if (values.ContainsKey("expires_in"))
                dateExpired = System.DateTime.UtcNow.AddSeconds(Double.Parse(values["expires_in"].ToString()));


            // access_token is required and a missing key throws; refresh_token becomes null and
            // ResourceUri empty when absent. Issuer and Platform come from the issuer, and each
            // call gets a new Id.
            CloudConnection connection = new CloudConnection
            {
                AccessToken = values["access_token"].ToString(),
                RefreshToken = values.ContainsKey("refresh_token") ? values["refresh_token"].ToString() : null,
                ExpiryDate = dateExpired,
                Issuer = issuer.Id,
                Id = System.Guid.NewGuid(),
                Platform = issuer.Platform,
                ResourceUri = values.ContainsKey("instance_url") ? values["instance_url"].ToString() : String.Empty,
            };

            return connection;
        }

        public string GetRootUrl()
        {
            // Four platform types map to a fixed root address; any other value, including one
            // matching no PlatformType member, returns ResourceUri.
            switch ((PlatformType)this.Platform)
            {
                case PlatformType.box:
                    return "https://app.box.com";
                case PlatformType.dropbox:
                    return "https://dropbox.com";
                case PlatformType.googleDrive:
                    return "https://drive.google.com";
                case PlatformType.o365:
                    return "https://outlook.office365.com/owa/";
            }

            return ResourceUri;
        }

        public void AddSharedRole(Guid roleId)
        {
            // The check keeps each role in the list at most once.
            if (!_sharedWith.Contains(roleId)) 
            { 
                _sharedWith.Add(roleId); 
            }
        }

        public void RemoveSharedRole(Guid roleId)
        {
            // Removing a role that is not present does nothing.
            if (_sharedWith.Contains(roleId))
            {
                _sharedWith.Remove(roleId);
            }
        }

        public void ClearSharedRoles()
        {
            // The null branch covers a _sharedWith left null by the private setter.
            if (_sharedWith != null)
            {
                _sharedWith.Clear();
            }
            else
            {
                _sharedWith = new List<Guid>();
            }
        }
    }
}
