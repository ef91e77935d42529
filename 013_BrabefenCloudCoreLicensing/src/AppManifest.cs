/*
 * Describes one app as a serializable manifest: identity, names, type, licensing flags, text,
 * links, version, icons, dates, nested securable resources and dependencies, and lists of
 * services, metrics, tech specs, resources and previews. The constructor runs Reset, which sets
 * the schema version, app type and sequence number and gives every list and nested object a fresh
 * instance, so a new manifest has no null collections. Both versions travel as text: each string
 * property carries the [DataMember] name, while its Version twin is ignored by serializers and
 * reads and writes the same backing field.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Licensing.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;

namespace Brabefen.Cloud.Core.Licensing
{
    [DataContract]
    public class AppManifest : Interfaces.App_Manifest.IAppManifest
    {
        /// <summary>
        /// Stamped on each new manifest by Reset and parsed with new Version, so it must stay a
        /// string of two to four numeric parts.
        /// </summary>
        private const string _CURRENT_SCHEMA_VERSION = "1.0.0.0";

        private Version _manifestSchemaVersion;

        private Guid _appId;
        private Boolean _beta;
        private string _appName;
        private string _subtitle;
        private AppType _appType;
        private Boolean _isOOBApp;
        /// <summary>
        /// Nullable, so NotLicensable can be left unset instead of false; Reset does not assign it,
        /// so it starts null.
        /// </summary>
        private bool? _notLicensable;
        private string _licenseDescription;
        private string _appDescription;
        private string _appCompany;
        private string _appCopyright;
        private string _supportUrl;
        private string _downloadUrl;
        private string _termsUrl;
        private string _adminCenterUrl;
        private Version _appVersion;
        private string _appIcon;
        private string _appIconUrl;
        private string _favoriteAppIcon;
        private IList<IAppService> _services;
        private IAppSecurableResources _securableResources;
        private IList<IAppMetric> _metrics;
        private IAppDependencies _dependencies;
        private string _redirectUrl;
        private DateTimeOffset? _appReleased;
        private DateTimeOffset? _appUpdated;
        private IList<IAppTechSpec> _techSpecs;
        private IList<IAppResource> _resources;
        private IList<IAppPreview> _previews;
        private string _appSequenceNumber;

        /// <summary>
        /// Json.NET calls this parameterless constructor before filling members, so absent members
        /// keep the Reset defaults; DataContractSerializer creates instances without running
        /// constructors and so skips them.
        /// </summary>
        public AppManifest() : base() { Reset(); }

        /// <summary>
        /// Serialized under the name "ManifestSchemaVersion". The getter needs a non-null field
        /// because it calls ToString directly. The setter parses with new Version, which throws on
        /// null or malformed text: "1.0" is stored and reads back as "1.0", while "1" has too few
        /// parts and is rejected.
        /// </summary>
        [DataMember(Name = "ManifestSchemaVersion")]
        public String ManifestSchemaVersionString { get { return this._manifestSchemaVersion.ToString(); } set { this._manifestSchemaVersion = new Version(value); } }
        /// <summary>
        /// Excluded from serialization; because it shares the backing field with
        /// ManifestSchemaVersionString, setting either one changes what the other returns.
        /// </summary>
        [IgnoreDataMember]
        public Version ManifestSchemaVersion { get { return this._manifestSchemaVersion; } set { this._manifestSchemaVersion = value; } }
        [DataMember]
        public Guid AppId
        {
            get { return this._appId; }
            set { this._appId = value; }
        }
        [DataMember]
        public Boolean Beta
        {
            get { return this._beta; }
            set { this._beta = value; }
        }
        [DataMember]
        public Boolean IsOOBApp
        {
            get { return this._isOOBApp; }
            set { this._isOOBApp = value; }
        }
        [DataMember]
        public String AppName
        {
            get { return this._appName; }
            set { this._appName = value; }
        }
        [DataMember]
        public string Subtitle
        {
            get { return this._subtitle; }
            set { this._subtitle = value; }
        }
        /// <summary>
        /// StringEnumConverter makes Json.NET write AppType by name, e.g. "Application", rather
        /// than as a number.
        /// </summary>
        [DataMember] [JsonConverter(typeof(StringEnumConverter))]
        public AppType AppType
        {
            get { return this._appType; }
            set { this._appType = value; }
        }
        [DataMember]
        public bool? NotLicensable
        {
            get { return this._notLicensable; }
            set { this._notLicensable = value; }
        }
        [DataMember]
        public String LicenseDescription
        {
            get { return this._licenseDescription; }
            set { this._licenseDescription = value; }
        }
        [DataMember]
        public string AppDescription
        {
            get { return this._appDescription; }
            set { this._appDescription = value; }
        }
        [DataMember]
        public string AppCompany
        {
            get { return this._appCompany; }
            set { this._appCompany = value; }
        }
        [DataMember]
        public string AppCopyright
        {
            get { return this._appCopyright; }
            set { this._appCopyright = value; }
        }
        [DataMember]
        public string SupportUrl
        {
            get { return this._supportUrl; }
            set { this._supportUrl = value; }
        }
        [DataMember]
        public string DownloadUrl
        {
            get { return this._downloadUrl; }
            set { this._downloadUrl = value; }
        }
        [DataMember]
        public string TermsUrl
        {
            get { return this._termsUrl; }
            set { this._termsUrl = value; }
        }
        [DataMember]
        public string AdminCenterUrl
        {
            get { return this._adminCenterUrl; }
            set { this._adminCenterUrl = value; }
        }
        /// <summary>
        /// Serialized under the name "AppVersion". Unlike the schema version, null passes through
        /// both ways: a null string clears the field and a null field reads back as null, while
        /// "2.1.3" becomes Version 2.1.3 and reads back unchanged.
        /// </summary>
        [DataMember(Name = "AppVersion")]
        public String AppVersionString { get { return this._appVersion == null ? null : this._appVersion.ToString(); } set { this._appVersion = value == null ? null : new Version(value); } }
        [IgnoreDataMember]
        public Version AppVersion
        {
            get { return this._appVersion; }
            set { this._appVersion = value; }
        }
        [DataMember]
        public string AppIcon
        {
            get { return this._appIcon; }
            set { this._appIcon = value; }
        }
        [DataMember]
        public string AppIconUrl
        {
            get { return this._appIconUrl; }
            set { this._appIconUrl = value; }
        }
        [DataMember]
        public string FavoriteAppIcon
        {
            get { return this._favoriteAppIcon; }
            set { this._favoriteAppIcon = value; }
        }
        [DataMember]
        public string RedirectUrl
        {
            get { return this._redirectUrl; }
            set { this._redirectUrl = value; }
        }
        /// <summary>
        /// Interface-typed lists like this one start as empty List instances from Reset; the setter
        /// stores whatever list it is given, null included.
        /// </summary>
        [DataMember]
        public IList<IAppService> Services
        {
            get { return this._services; }
            set { this._services = value; }
        }
        /// <summary>
        /// SecurableResources and Dependencies are single nested objects, not lists; Reset gives
        /// each a new concrete instance from the App_Manifest namespace.
        /// </summary>
        [DataMember]
        public IAppSecurableResources SecurableResources
        {
            get { return this._securableResources; }
            set { this._securableResources = value; }
        }
        [DataMember]
        public IList<IAppMetric> Metrics
        {
            get { return this._metrics; }
            set { this._metrics = value; }
        }
        [DataMember]
        public IAppDependencies Dependencies
        {
            get { return this._dependencies; }
            set { this._dependencies = value; }
        }
        [DataMember]
        public DateTimeOffset? AppReleased
        {
            get { return this._appReleased; }
            set { this._appReleased = value; }
        }
        [DataMember]
        public DateTimeOffset? AppUpdated
        {
            get { return this._appUpdated; }
            set { this._appUpdated = value; }
        }
        [DataMember]
        public IList<IAppTechSpec> TechSpecs
        {
            get { return _techSpecs; }
            set { _techSpecs = value; }
        }
        [DataMember]
        public IList<IAppResource> Resources
        {
            get { return _resources; }
            set { _resources = value; }
        }
        [DataMember]
        public IList<IAppPreview> Previews
        {
            get { return _previews; }
            set { _previews = value; }
        }
        [DataMember]
        public string AppSequenceNumber
        {
            get { return _appSequenceNumber; }
            set { _appSequenceNumber = value; }
        }
        /// <summary>
        /// Sets the starting state for the constructor. Beta, IsOOBApp, NotLicensable and Subtitle
        /// are not assigned and keep their field defaults of false, false, null and null. Lists are
        /// fresh and empty and nested objects are new, so no two manifests share them and callers
        /// can Add without a null check.
        /// </summary>
        private void Reset()
        {
            // When a serializer later sets ManifestSchemaVersionString, the parsed value from the
            // data replaces this current-schema stamp.
            this._manifestSchemaVersion = new Version(_CURRENT_SCHEMA_VERSION);
            this._appId = Guid.Empty;
            this._appName = null;
            this._appType = AppType.Application;
            this._appDescription = null;
            this._appCompany = null;
            this._appCopyright = null;
            this._supportUrl = null;
            this._downloadUrl = null;
            this._termsUrl = null;
            this._adminCenterUrl = null;
            this._licenseDescription = null;
            this._appVersion = null;
            this._appIcon = null;
            this._appIconUrl = null;
            this._favoriteAppIcon = null;
            this._redirectUrl = null;
            this._services = new List<IAppService>();
            this._securableResources = new Brabefen.Cloud.Core.Licensing.App_Manifest.AppSecurableResources();
            this._metrics = new List<IAppMetric>();
            this._dependencies = new App_Manifest.AppDependencies();
            this._appReleased = null;
            this._appUpdated = null;
            this._techSpecs = new List<IAppTechSpec>();
            this._resources = new List<IAppResource>();
            this._previews = new List<IAppPreview>();
            // The sequence number starts as the text "000.000" rather than null.
            this._appSequenceNumber = "000.000";

        }
    }
}
