// Enumerations the shared layer and its callers use;
// the members are the ones the callers name.
using System;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    [Serializable]
    public enum FileExistsAction
    {
        Overwrite,
        Skip,
        Rename
    }

    [Serializable]
    public enum RestoreMode
    {
        Overwrite,
        Skip
    }
}
