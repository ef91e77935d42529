/*
 * Serializable data contract holding an app's service dependencies. The constructor starts the
 * list empty, so callers can add entries without first assigning one.
 */
using Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Licensing.App_Manifest
{
    [DataContract]
    public class AppDependencies : IAppDependencies
    {
        private IList<IAppServiceDependency> _serviceDependencies;

        public AppDependencies()
        {
            Reset();
        }

        [DataMember]
        public IList<IAppServiceDependency> ServiceDependencies
        {
            get { return _serviceDependencies; }
            // Assigning null replaces the list, so code that reads ServiceDependencies afterwards
            // must check for null.
            set { _serviceDependencies = value; }
        }

        private void Reset()
        {
            _serviceDependencies = new List<IAppServiceDependency>();
        }
    }
}
