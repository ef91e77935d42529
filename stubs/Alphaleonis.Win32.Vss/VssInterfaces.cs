// Plain stand-in for AlphaVSS (Alphaleonis.Win32.Vss): the interfaces its callers use, members they call only.
using System;
using System.Collections.Generic;

namespace Alphaleonis.Win32.Vss
{
    public interface IVssImplementation
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public interface IVssAsyncResult : IAsyncResult, IDisposable { }

    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string xml);
        void InitializeForRestore(string xml);
        string SaveAsXml();
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        void SetRestoreState(VssRestoreType restoreType);
        void EnableWriterClasses(Guid[] writerClassIds);
        IVssAsyncResult BeginGatherWriterMetadata(AsyncCallback userCallback, object stateObject);
        IVssAsyncResult BeginPrepareForBackup(AsyncCallback userCallback, object stateObject);
        IVssAsyncResult BeginGatherWriterStatus(AsyncCallback userCallback, object stateObject);
        IVssAsyncResult BeginDoSnapshotSet(AsyncCallback userCallback, object stateObject);
        IVssAsyncResult BeginPreRestore(AsyncCallback userCallback, object stateObject);
        IVssAsyncResult BeginPostRestore(AsyncCallback userCallback, object stateObject);
        void EndGatherWriterMetadata(IAsyncResult asyncResult);
        void EndPrepareForBackup(IAsyncResult asyncResult);
        void EndGatherWriterStatus(IAsyncResult asyncResult);
        void EndDoSnapshotSet(IAsyncResult asyncResult);
        void EndPreRestore(IAsyncResult asyncResult);
        void EndPostRestore(IAsyncResult asyncResult);
        IList<IVssExamineWriterMetadata> WriterMetadata { get; }
        IList<VssWriterStatusInfo> WriterStatus { get; }
        IList<IVssWriterComponents> WriterComponents { get; }
        void FreeWriterMetadata();
        void FreeWriterStatus();
        void SetSelectedForRestore(Guid writerId, VssComponentType componentType, string logicalPath, string componentName, bool selectedForRestore);
        void SetAdditionalRestores(Guid writerId, VssComponentType componentType, string logicalPath, string componentName, bool additionalResync);
        void SetFileRestoreStatus(Guid writerId, VssComponentType componentType, string logicalPath, string componentName, VssFileRestoreStatus status);
    }

    public interface IVssExamineWriterMetadata : IDisposable
    {
        Guid WriterId { get; }
        Guid InstanceId { get; }
        IList<IVssWMComponent> Components { get; }
    }

    public interface IVssWMComponent : IDisposable
    {
        VssComponentType Type { get; }
        string Caption { get; }
        bool IsSelectable { get; }
        string LogicalPath { get; }
        string ComponentName { get; }
    }

    public interface IVssWriterComponents
    {
        Guid WriterId { get; }
        IList<IVssComponent> Components { get; }
    }

    public interface IVssComponent : IDisposable
    {
        VssComponentType ComponentType { get; }
        string LogicalPath { get; }
        string ComponentName { get; }
        string BackupStamp { get; }
        bool IsSelectedForRestore { get; }
        string PreRestoreFailureMsg { get; }
        string PostRestoreFailureMsg { get; }
    }

    public sealed class VssWriterStatusInfo
    {
        internal VssWriterStatusInfo(string name, VssWriterState state) { Name = name; State = state; }
        public string Name { get; private set; }
        public VssWriterState State { get; private set; }
    }
}
