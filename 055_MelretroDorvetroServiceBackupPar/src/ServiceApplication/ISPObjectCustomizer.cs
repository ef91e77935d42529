using System;
using Microsoft.SharePoint.Administration.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
    /// <summary>
    /// Interface for SharePoint object customizers
    /// </summary>
    internal interface ISPObjectCustomizer
    {
        /// <summary>
        /// Customize an SPBackupRestoreObject
        /// </summary>
        /// <param name="spObject">Object to customize, this object must be an application</param>
        void Customize(SPBackupRestoreObject spObject);
    }
}
