/*
 * Loads a single VSS implementation once, through VssUtils.LoadImplementation during type
 * initialization, and shares it through Instance.
 */
using Alphaleonis.Win32.Vss;

namespace Melretro.Dorvetro.Service.Backup.VSS
{
    internal static class VssImplementation
    {
        internal static IVssImplementation Instance
        {
            get
            {
                return instance;
            }
        }

        static readonly IVssImplementation instance = VssUtils.LoadImplementation();               
    }
}
