/*
 * Models one app license: key, app id, type, expiry, creation time, locking identifiers, standard
 * and custom limits, features, permissions, quotas and a read-only signature. The constructor runs
 * Reset, which sets the type to Trial and gives the limits object and all four lists fresh empty
 * instances. The static GenerateLicenseKey works without any instance and builds random keys in
 * five dash-separated groups.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace Brabefen.Cloud.Core.Licensing.Licensing
{
    [DataContract]
    public class AppLicense : IAppLicense
    {
        private string _key;
        private Guid _appId;

        private LicenseType _type;
        
        private DateTime? _licenseExpiration;

        private DateTime? _created;
        private DateTime? _lastProcessedOn;

        private string _lockingFarmId;
        private string _lockingTenant;
        private string _lockingString;

        private IStandardLicenseLimits _standardLimits;
        private IList<ICustomLicenseLimit> _customLimits;

        private IList<ILicenseFeature> _features;
        private IList<ILicensePermission> _permissions;
        private IList<ILicenseQuota> _quotas;
        /// <summary>
        /// No setter is declared; in this class only Reset assigns the field, to null.
        /// </summary>
        private String _signature;

        public AppLicense() : base() { Reset(); }

        [DataMember]
        public String Key
        {
            get { return this._key; }
            set { this._key = value; }
        }
        [DataMember]
        public Guid AppId
        {
            get { return this._appId; }
            set { this._appId = value; }
        }
        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public LicenseType Type
        {
            get { return this._type; }
            set { this._type = value; }
        }
        [DataMember]
        public DateTime? LicenseExpiration
        {
            get { return this._licenseExpiration; }
            set { this._licenseExpiration = value; }
        }
        [DataMember]
        public DateTime? Created
        {
            get { return this._created; }
            set { this._created = value; }
        }
        [DataMember]
        public string LockingFarmId
        {
            get { return this._lockingFarmId; }
            set { this._lockingFarmId = value; }
        }
        [DataMember]
        public string LockingTenant
        {
            get { return this._lockingTenant; }
            set { this._lockingTenant = value; }
        }
        [DataMember]
        public string LockingString
        {
            get { return this._lockingString; }
            set { this._lockingString = value; }
        }
        [DataMember]
        public IStandardLicenseLimits StandardLimits
        {
            get { return this._standardLimits; }
            set { this._standardLimits = value; }
        }
        [DataMember]
        public IList<ICustomLicenseLimit> CustomLimits
        {
            get { return this._customLimits; }
            set { this._customLimits = value; }
        }
        [DataMember]
        public IList<ILicenseFeature> Features
        {
            get { return this._features; }
            set { this._features = value; }
        }
        [DataMember]
        public IList<ILicensePermission> Permissions
        {
            get { return this._permissions; }
            set { this._permissions = value; }
        }
        [DataMember]
        public IList<ILicenseQuota> Quotas
        {
            get { return this._quotas; }
            set { this._quotas = value; }
        }
        [DataMember]
        public String Signature
        {
            get { return this._signature; }
        }

        /// <summary>
        /// Starting state for the constructor; Created is not assigned here and stays null.
        /// </summary>
        private void Reset()
        {
            this._key = null;
            this._appId = Guid.Empty;
            this._type = LicenseType.Trial;
            this._licenseExpiration = null;
            this._lastProcessedOn = null;
            this._lockingFarmId = null;
            this._lockingTenant = null;
            this._lockingString = null;
            this._standardLimits = new Brabefen.Cloud.Core.Licensing.Licensing.StandardLicenseLimits();
            this._customLimits = new List<ICustomLicenseLimit>();
            this._features = new List<ILicenseFeature>();
            this._permissions = new List<ILicensePermission>();
            this._quotas = new List<ILicenseQuota>();
            this._signature = null;
        }

        /// <summary>
        /// Returns a 29-character key: 25 random symbols from a 15-symbol alphabet, split into five
        /// groups of five by four dashes.
        /// </summary>
        public static string GenerateLicenseKey()
        {
            string key = "";

            // One byte is drawn per attempt; the generator is disposed when the loop ends.
            using (RandomNumberGenerator rd = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                for (int i = 0; i < 25; i++)
                {
                    // Bytes 240 to 255 are redrawn; since 240 is a multiple of 15, the kept values
                    // 0 to 239 map evenly onto 0 to 14.
                    do
                    {
                        rd.GetBytes(buffer);
                    } while (buffer[0] >= 240);
                    // Each value 0 to 14 becomes one uppercase hex digit, 0 to 9 or A to E, so F
                    // never appears; e.g. byte 200 gives 200 % 15 = 5 and the symbol "5".
                    int tmpCode = buffer[0] % 15;
                    key += string.Format("{0:X}", tmpCode);
                }
            }

            // 0 and 1 become M and K, giving the alphabet M, K, 2 to 9 and A to E; the hex format
            // never yields M or K, so the swaps cannot collide.
            key = key.Replace("0", "M").Replace("1", "K");
            // Dashes go in from the highest index down so earlier inserts don't shift later
            // positions: AAAAABBBBBCCCCCDDDDDEEEEE becomes AAAAA-BBBBB-CCCCC-DDDDD-EEEEE.
            return key.Insert(20, "-").Insert(15, "-").Insert(10, "-").Insert(5, "-");

        }
    }
}
