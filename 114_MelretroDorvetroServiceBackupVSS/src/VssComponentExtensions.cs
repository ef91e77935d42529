using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Service.Backup.VSS
{
    /// <summary>The farm component rules of VssFarmComponentHelper (PBShared), called on a component.</summary>
    internal static class VssComponentExtensions
    {
        internal static bool IsFullFarmComponent(this VssComponent component) { return VssFarmComponentHelper.IsFullFarmComponent(component); }

        internal static bool IsSPVssWriterComponent(this VssComponent component) { return VssFarmComponentHelper.IsSPVssWriterComponent(component); }

        internal static bool IsSearchComponent(this VssComponent component) { return VssFarmComponentHelper.IsSearchComponent(component); }
    }
}
