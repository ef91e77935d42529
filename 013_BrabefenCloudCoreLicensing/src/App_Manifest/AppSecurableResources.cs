/*
 * Groups an app's roles, features, permissions, quotas and launch roles into one serializable
 * contract. Reset, called from the constructor, gives each collection a new empty list so callers
 * can add entries straight away. DataContractSerializer does not run the constructor when it reads
 * an instance, so a collection missing from the payload stays null. Json.NET does run it, so a
 * missing collection stays empty.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.App_Manifest
{
    [DataContract]
    public class AppSecurableResources : IAppSecurableResources
    {
        private IList<IAppRole> _roles;
        private IList<IAppFeature> _features;
        private IList<IAppPermission> _permissions;
        private IList<IAppQuota> _quotas;
        private IList<IAppLaunchRole> _launchRoles;

        public AppSecurableResources()
        {
            Reset();
        }

        [DataMember]
        public IList<IAppRole> Roles
        {
            get { return _roles; }
            // Each setter accepts null, which replaces the list instead of clearing it.
            set { _roles = value; }
        }

        [DataMember]
        public IList<IAppFeature> Features
        {
            get { return _features; }
            set { _features = value; }
        }

        [DataMember]
        public IList<IAppPermission> Permissions
        {
            get { return _permissions; }
            set { _permissions = value; }
        }

        [DataMember]
        public IList<IAppQuota> Quotas
        {
            get { return _quotas; }
            set { _quotas = value; }
        }

        [DataMember]
        public IList<IAppLaunchRole> LaunchRoles
        {
            get { return _launchRoles; }
            set { _launchRoles = value; }
        }

        private void Reset()
        {
            _roles = new List<IAppRole>();
            _features = new List<IAppFeature>();
            _permissions = new List<IAppPermission>();
            _quotas = new List<IAppQuota>();
            _launchRoles = new List<IAppLaunchRole>();
        }
    }
}
