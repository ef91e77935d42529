/*
 * Sets up AutoMapper mappings in both directions between the business storage interface and the
 * SQL table model.
 */
using AutoMapper;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Interfaces;

namespace Brabefen.Cloud.HierarchicalStorage.DataLayer.Infrastructure
{
	internal class DataLayerAutoMapperProfile : Profile
	{
		internal DataLayerAutoMapperProfile()
		{
			base.CreateMap<IHierarchicalStorage, Models.HierarchicalStorage>();
			base.CreateMap<Models.HierarchicalStorage, IHierarchicalStorage>();
		}
	}
}
