/*
 * Database-specific progress status that adds nothing to ProgressOperationStatus.
 */
namespace Melretro.Dorvetro.Shared.Service.Backup.Database
{
    using System;
    using Melretro.Dorvetro.Shared.Service.Status;

    [Serializable]
    public sealed class DatabaseProgressOperationStatus :
            ProgressOperationStatus
    {
    }
}
