/*
 * Unity container extension that registers the data layer's parts when the container initializes
 * it: the mapping profile, the generic SQL parameter mapper, the repository type and the
 * repository factory.
 */
using AutoMapper;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Interfaces;
using Brabefen.Cloud.HierarchicalStorage.DataLayer.Models;
using Brabefen.Cloud.HierarchicalStorage.DataLayer.Repositories;
using Microsoft.Practices.Unity;

namespace Brabefen.Cloud.HierarchicalStorage.DataLayer.Infrastructure
{
	public class DataLayerModule : UnityContainerExtension
	{
		protected override void Initialize()
		{
			// The profile is registered under a name, so it does not replace other Profile
			// instances registered in the same container.
			base.Container.RegisterInstance<Profile>("DataLayerAutoMapperProfile", new DataLayerAutoMapperProfile());
			base.Container.RegisterType(typeof(IEntityToSqlParameters<>), typeof(ToSqlParameters<>));
			base.Container.RegisterType(typeof(IHierarchicalStorageRepository), typeof(HierarchicalStorageRepository));
			// The factory is built by a delegate when it is resolved. The delegate takes the trace
			// provider from ITraceManager and resolves the retry policy, configuration and mapper
			// from the container.
			base.Container.RegisterType<IHierarchicalStorageRepositoryFactory>(new InjectionFactory((IUnityContainer c) => new HierarchicalStorageRepositoryFactory(c.Resolve<ITraceManager>().EntityStorageComponent, c.Resolve<IRetryPolicy>(), c.Resolve<IConfigurationManager>(), c.Resolve<IMapper>())));
		}
	}
}
