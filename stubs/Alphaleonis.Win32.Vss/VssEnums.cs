// Plain stand-in for AlphaVSS (Alphaleonis.Win32.Vss): the enumerations and exception its callers use.
using System;

namespace Alphaleonis.Win32.Vss
{
    public enum VssBackupType { Unknown, Full, Incremental, Differential, Log, Copy, Other }

    public enum VssRestoreType { Undefined, ByCopy, Import, Other }

    public enum VssComponentType { Undefined, Database, FileGroup }

    public enum VssFileRestoreStatus { Undefined, None, All, Failed }

    public enum VssWriterState
    {
        Unknown, Stable, WaitingForFreeze, WaitingForThaw, WaitingForPostSnapshot, WaitingForBackupComplete,
        FailedAtIdentify, FailedAtPrepareBackup, FailedAtPrepareSnapshot, FailedAtFreeze, FailedAtThaw,
        FailedAtPostSnapshot, FailedAtBackupComplete, FailedAtPreRestore, FailedAtPostRestore
    }

    /// <summary>A writer, component or snapshot named in a call does not exist.</summary>
    [Serializable]
    public class VssObjectNotFoundException : Exception
    {
        public VssObjectNotFoundException(string message) : base(message) { }
    }
}
