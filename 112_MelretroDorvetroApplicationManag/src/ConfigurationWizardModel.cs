using Melretro.Dorvetro.Application;
using Melretro.Dorvetro.Application.ManagementModels;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    /// <summary>
    /// Wizard model that extends the discover wizard model with additional settings.
    /// </summary>
    public sealed class ConfigurationWizardModel : DiscoverWizardModel
    {
        public bool IsAnyAlertSelected { get; set; }

        public ConfigurationWizardModel()
        {
            
        }
    }

}
