/*
 * Records one feature entry of a license: the feature's Guid, an Allow flag and an IncludeChildren
 * flag. The constructor's Reset leaves all three at Guid.Empty and false, the same values the
 * fields hold by default, so a new entry has Allow false until it is set.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces;
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.Licensing
{
    [DataContract]
    public class LicenseFeature : ILicenseFeature
    {
        private Guid _featureId;
        private bool _allow;
        private bool _includeChildren;

        public LicenseFeature() : base() { Reset(); }

        [DataMember]
        public Guid FeatureId
        {
            get { return this._featureId; }
            set { this._featureId = value; }
        }
        [DataMember]
        public Boolean Allow
        {
            get { return this._allow; }
            set { this._allow = value; }
        }
        [DataMember]
        public bool IncludeChildren
        {
            get { return this._includeChildren; }
            set { this._includeChildren = value; }
        }
        private void Reset()
        {
            this._featureId = Guid.Empty;
            this._allow = false;
            this._includeChildren = false;
        }
    }
}
