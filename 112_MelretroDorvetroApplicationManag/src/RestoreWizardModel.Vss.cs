// The slice of RestoreWizardModel that SubmitRestore calls in the farm (VSS) mode.
using System;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    public sealed partial class RestoreWizardModel
    {
        /// <summary>Submits a restore of the selected farm components from the chosen VSS backup set.</summary>
        public Exception SubmitVssRestore()
        {
            try
            {
                var content = ConstructVssRequestConfig(vssBackupType, backupSetGuid, backupSetLocation, backupSetDirectoryName);
                content.Name = backupSetName;
                content.Description = backupSetDescription;
                content.EncryptionType = encryptionType;
                content.PrivateKey = password;
                return ApplicationModel.Instance.SubmitRequest(targetFarmConnection, content);
            }
            catch (Exception error)
            {
                return error;
            }
        }
    }
}
