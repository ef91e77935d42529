/*
 * An AutoMapper profile that defines no mappings; its constructor configures nothing.
 */
using AutoMapper;
using Brabefen.Cloud.RedactionService.Models;

namespace Brabefen.Cloud.RedactionService.Infrastructure
{
    public class ServiceAutoMapperProfile : Profile
    {
        public ServiceAutoMapperProfile()
        {
        }
    }
}
