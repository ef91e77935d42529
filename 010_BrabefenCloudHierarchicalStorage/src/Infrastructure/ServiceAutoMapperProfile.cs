/*
 * Registers the service's AutoMapper mappings: an incoming HierarchicalStorageDto becomes a
 * CreateHierarchicalStorageCommand, and a business-layer IHierarchicalStorage maps back to a
 * HierarchicalStorageDto.
 */
using AutoMapper;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Commands;
using Brabefen.Cloud.HierarchicalStorage.Service.Models;

namespace Brabefen.Cloud.HierarchicalStorage.Service.Infrastructure
{
    internal class ServiceAutoMapperProfile : Profile
    {
        internal ServiceAutoMapperProfile()
        {
            CreateMap<HierarchicalStorageDto, CreateHierarchicalStorageCommand>();
            CreateMap<BusinessLayer.Interfaces.IHierarchicalStorage, HierarchicalStorageDto>();
        }
    }
}
