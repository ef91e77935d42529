/*
 * Records one permission entry of a license, with the same shape as a feature entry: a permission
 * Guid plus Allow and IncludeChildren flags. Reset, run by the constructor, sets Guid.Empty and
 * false for both flags, which equal the field defaults, so Allow reads false on a fresh instance
 * until it is set.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces;
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.Licensing
{
    [DataContract]
    public class LicensePermission : ILicensePermission
    {
        private Guid _permissionId;
        private bool _allow;
        private bool _includeChildren;

        public LicensePermission() : base() { Reset(); }

        [DataMember]
        public Guid PermissionId
        {
            get { return this._permissionId; }
            set { this._permissionId = value; }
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
            this._permissionId = Guid.Empty;
            this._allow = false;
            this._includeChildren = false;
        }   
    }
}
