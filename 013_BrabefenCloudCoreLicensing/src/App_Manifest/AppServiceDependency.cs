/*
 * Serializable reference from an app to a service it depends on, identified only by ServiceName,
 * which stays null until assigned. Instances are collected in lists such as
 * AppDependencies.ServiceDependencies.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.App_Manifest
{
    [DataContract]
    public class AppServiceDependency : IAppServiceDependency
    {
        private string _serviceName;

        public AppServiceDependency()
        {
            Reset();
        }

        [DataMember]
        public string ServiceName
        {
            get { return _serviceName; }
            set { _serviceName = value; }
        }

        private void Reset()
        {
            _serviceName = null;
        }
    }
}
