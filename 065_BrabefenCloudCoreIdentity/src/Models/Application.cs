/*
 * Describes a tenant-scoped client application record, mapped to the Applications SQL table with
 * ClientId as its key. Its properties are plain accessors over private fields and do no
 * validation.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;

namespace Brabefen.Cloud.Core.Identity.Models
{
    /// <summary>
    /// SqlTable and SqlKey link the class and ClientId to the storage layer's table and primary
    /// key.
    /// </summary>
    [SqlTable("Applications")]
    internal class Application: ITenantDataEntity
    {
		private string _clientId;
		private string _clientSecret;
		private string _name;
		private string _company;
		private string _redirectUrl;
		private bool _isActive;
		private string _tenant;
        /// <summary>
        /// Nullable, so a record can exist without a creation or modification time.
        /// </summary>
        private DateTime? _created;
        private DateTime? _lastModified;
        private string _apiKey;
        [SqlKey]
        public string ClientId
        {
            get { return _clientId; }
            set { _clientId = value; }
        }
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public string RedirectUrl
        {
            get { return _redirectUrl; }
            set { _redirectUrl = value; }
        }
        /// <summary>
        /// A plain flag with no default other than false; nothing here checks it before use.
        /// </summary>
        public bool IsActive {
            get { return _isActive; }
            set { _isActive = value; }
        }
        public string Tenant
        {
            get { return _tenant; }
            set { _tenant = value; }
        }
        public DateTime? Created
        {
            get { return _created; }
            set { _created = value; }
        }
        public DateTime? LastModified
        {
            get { return _lastModified; }
            set { _lastModified = value; }
        }
    }
}
