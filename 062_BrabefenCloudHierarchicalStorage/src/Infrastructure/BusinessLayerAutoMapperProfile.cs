/*
 * Maps a create command onto IHierarchicalStorage. The destination is an interface, so AutoMapper
 * generates a proxy type to implement it.
 */
using AutoMapper;

using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Commands;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Interfaces;

namespace Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Infrastructure
{
    internal class BusinessLayerAutoMapperProfile : Profile
    {
        internal BusinessLayerAutoMapperProfile()
        {
            CreateMap<CreateHierarchicalStorageCommand, IHierarchicalStorage>();
        }
    }
}
