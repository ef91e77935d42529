/*
 * Serializable entry naming one role by id, with RoleId left as Guid.Empty until a caller or
 * deserializer assigns it.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.App_Manifest
{
    [DataContract]
    public class AppLaunchRole : IAppLaunchRole
    {
        private Guid _roleId;

        public AppLaunchRole()
        {
            Reset();
        }

        [DataMember]
        public Guid RoleId
        {
            get { return _roleId; }
            set { _roleId = value; }
        }

        /// <summary>
        /// Only a default is applied here; no id is generated.
        /// </summary>
        private void Reset()
        {
            _roleId = Guid.Empty;
        }
    }
}
