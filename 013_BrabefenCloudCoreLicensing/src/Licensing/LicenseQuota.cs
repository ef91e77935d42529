/*
 * Describes one quota in a license: the quota id, its value and units, warning and exceeded
 * thresholds with the kind of threshold value, and a renewal action with a day count. Amounts and
 * thresholds are kept as strings, and nothing in this class parses or compares them.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.Licensing
{
    [DataContract]
    public class LicenseQuota : ILicenseQuota
    {
        private Guid _quotaId;
        private String _quotaValue;
        private string _quotaUnits;

        private QuotaThresholdType _thresholdValueType;
        private String _warningThreshold;
        private String _exceededThreshold;
        private QuotaRenewalActionType _renewalAction;
        /// <summary>
        /// Any int is stored as given; Reset starts it at 0.
        /// </summary>
        private int _renewalDays;

        public LicenseQuota() : base() { Reset(); }

        [DataMember]
        public Guid QuotaId
        {
            get { return this._quotaId; }
            set { this._quotaId = value; }
        }
        [DataMember]
        public String QuotaValue
        {
            get { return this._quotaValue; }
            set { this._quotaValue = value; }
        }
        /// <summary>
        /// Json.NET writes ThresholdValueType and RenewalAction as enum names rather than numbers.
        /// </summary>
        [DataMember][JsonConverter(typeof(StringEnumConverter))]
        public QuotaThresholdType ThresholdValueType
        {
            get { return this._thresholdValueType; }
            set { this._thresholdValueType = value; }
        }
        [DataMember]
        public string WarningThreshold
        {
            get { return this._warningThreshold; }
            set { this._warningThreshold = value; }
        }

        [DataMember]
        public string ExceededThreshold
        {
            get { return this._exceededThreshold; }
            set { this._exceededThreshold = value; }
        }

        [DataMember]
        public string QuotaUnits
        {
            get { return this._quotaUnits; }
            set { this._quotaUnits = value; }
        }
        [DataMember][JsonConverter(typeof(StringEnumConverter))]
        public QuotaRenewalActionType RenewalAction
        {
            get { return this._renewalAction; }
            set { this._renewalAction = value; }
        }
        [DataMember]
        public int RenewalDays
        {
            get { return this._renewalDays; }
            set { this._renewalDays = value; }
        }
        /// <summary>
        /// Sets Absolute and Warn explicitly, so these defaults hold whatever numbers the enums
        /// assign; string members start null and RenewalDays at 0.
        /// </summary>
        private void Reset()
        {
            this._quotaId = Guid.Empty;
            this._quotaValue = null;
            this._quotaUnits = null;
            this._renewalAction = QuotaRenewalActionType.Warn;
            this._renewalDays = 0;
            this._thresholdValueType = QuotaThresholdType.Absolute;
            this._warningThreshold = null;
            this._exceededThreshold = null;
        }
    }
}
