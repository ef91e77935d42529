/*
 * Builds a service catalog entry, keyed by Name, from a ServiceInfo.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using System.ComponentModel.DataAnnotations;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    /// <summary>
    /// get service catalog from configurationsettings database
    /// </summary>
    public class ServiceCatalogDto
    {
        public ServiceCatalogDto(ServiceInfo service)
        {
            Name = service.ServiceName;
            // No separate display name is read, so DisplayName repeats ServiceName.
            DisplayName = service.ServiceName;
            Url = service.ServiceEndPoint;
            // TargetEnvironment starts as an empty string and IsActive starts as true, whatever
            // the source holds.
            TargetEnvironment = string.Empty;
            IsActive = true;
        }
        [Key]
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Url { get; set; }
        public string TargetEnvironment { get; set; }
        public bool IsActive { get; set; }
    }
}
