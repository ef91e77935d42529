/*
 * Registers the business layer's types in Unity. The order matters: IStreamProvider has to be
 * registered before GetMarshallingPipelineFactory resolves it. The pipeline factory is built once
 * and registered as a single instance, while the services are registered as types.
 */
using AutoMapper;

using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Interfaces;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Services;
using Brabefen.Cloud.Marshalling;
using Brabefen.Cloud.Marshalling.Compression;
using Brabefen.Cloud.Marshalling.Security;

using Microsoft.Practices.Unity;
namespace Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Infrastructure
{
    public class BusinessLayerModule : UnityContainerExtension
    {
        protected override void Initialize()
        {
            // The profile is registered under a name and as the base Profile type, so it can be
            // resolved along with other profiles.
            Container.RegisterInstance("BusinessLayerAutoMapperProfile", (Profile)new BusinessLayerAutoMapperProfile());

            Container.RegisterType(
                typeof(IStreamProvider),
                typeof(TempStreamProvider));

            //register pipeline factory and any custom marshalling components
            Container.RegisterInstance(GetMarshallingPipelineFactory());

            //register repositories or other classes here
            Container.RegisterType<IHierarchicalStorageService, HierarchicalStorageService>();
            Container.RegisterType<IAuditService, AuditService>();
        }

        private IMarshallingPipelineFactory GetMarshallingPipelineFactory()
        {
            // Each marshaller resolves its own IStreamProvider, and Unity's default transient
            // lifetime gives each one a separate TempStreamProvider.
            var zip = new ZipMarshaller(Container.Resolve<IStreamProvider>());

            var cryptoKey = "CRYPTO_KEY_PLACEHOLDER_32_CHARS_";
            var crypto = new AesCryptoMarshaller(Container.Resolve<IStreamProvider>(), cryptoKey);

            // The catalog holds the zip and crypto marshallers that the "zip;crypto" pipeline name
            // refers to.
            return new MarshallingPipelineFactory(new MarshallingCatalog(zip, crypto));
        }
    }
}
