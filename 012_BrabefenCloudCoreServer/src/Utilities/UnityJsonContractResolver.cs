/*
 * Lets Json.NET build instances of container-registered types through Unity, so their constructor
 * dependencies are injected before the JSON values are filled in. Types the container does not
 * know keep Json.NET's default creation.
 */
using System;
using Microsoft.Practices.Unity;
using Newtonsoft.Json.Serialization;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Exploits the injection from a Unity Container.
    /// </summary>
    public class UnityJsonContractResolver : DefaultContractResolver
    {
        private readonly IUnityContainer _container;

        /// <summary>
        /// Initializes a new instance of the <see cref="UnityJsonContractResolver"/> class.
        /// </summary>
        /// <param name="container">The container.</param>
        public UnityJsonContractResolver(IUnityContainer container)
        {
            _container = container;
        }

        protected override Newtonsoft.Json.Serialization.JsonObjectContract CreateObjectContract(Type objectType)
        {
            var objectContract = base.CreateObjectContract(objectType);
            // The registration is checked when the contract is created, and the creator resolves
            // from the container for each object deserialized.
            if (_container.IsRegistered(objectType))
            {
                objectContract.DefaultCreator = () => _container.Resolve(objectType);
            }
            return objectContract;
        }
    }
}
