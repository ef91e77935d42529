/*
 * Holds the fixed set of standard limits on a license: maintenance expiry, maximum revalidation
 * days, tenant, and optional counts for data, servers and admins. Reset, run by the constructor,
 * sets MaintenanceExpiration to DateTime.MinValue and MaxRevalidationDays to 1, and leaves the
 * tenant and the three counts null.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces;
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.Licensing
{
    [DataContract]
    public class StandardLicenseLimits : IStandardLicenseLimits
    {
        /// <summary>
        /// Not nullable, unlike the counts below, so it always carries a date; Reset uses
        /// DateTime.MinValue.
        /// </summary>
        private DateTime _maintenanceExpiration;
        private int _maxRevalidationDays;

        private String _tenant;

        /// <summary>
        /// Null leaves a count unset rather than zero; LicensedData is a long, so it can exceed
        /// int.MaxValue (2147483647), while servers and admins are int.
        /// </summary>
        private long? _licensedData;
        private int? _licensedServers;
        private int? _licensedAdmins;

        public StandardLicenseLimits() : base() { Reset(); }

        [DataMember]
        public DateTime MaintenanceExpiration
        {
            get { return this._maintenanceExpiration; }
            set { this._maintenanceExpiration = value; }
        }
        [DataMember]
        public int MaxRevalidationDays
        {
            get { return this._maxRevalidationDays; }
            set { this._maxRevalidationDays = value; }
        }
        [DataMember]
        public string Tenant
        {
            get { return this._tenant; }
            set { this._tenant = value; }
        }
        [DataMember]
        public long? LicensedData
        {
            get { return this._licensedData; }
            set { this._licensedData = value; }
        }
        [DataMember]
        public int? LicensedServers
        {
            get { return this._licensedServers; }
            set { this._licensedServers = value; }
        }
        [DataMember]
        public int? LicensedAdmins
        {
            get { return this._licensedAdmins; }
            set { this._licensedAdmins = value; }
        }
        private void Reset()
        {
            this._maintenanceExpiration = DateTime.MinValue;
            this._maxRevalidationDays = 1;
            this._tenant = null;
            this._licensedData = null;
            this._licensedServers = null;
            this._licensedAdmins = null;
        }
    }
}
