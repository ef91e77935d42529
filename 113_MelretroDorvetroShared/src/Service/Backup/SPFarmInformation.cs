using System;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    [Serializable]
    public class SPFarmInformation
    {
        /// <summary>
        /// Guid ID for this farm
        /// </summary>
        public Guid FarmId { get; set; }

        /// <summary>
        /// Version of sharepoint installed on this server.
        /// </summary>
        public SharePointVersion SharePointVersion { get; set; }
    }
}
