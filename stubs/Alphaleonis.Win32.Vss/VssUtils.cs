// Plain stand-in for AlphaVSS (Alphaleonis.Win32.Vss): VssUtils and the backup-components object, working on
// the writers VssHost holds. Work runs at once; a Begin call that cannot run throws instead of failing later.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Alphaleonis.Win32.Vss
{
    public static class VssUtils
    {
        public static IVssImplementation LoadImplementation()
        {
            return new Implementation();
        }

        private sealed class Implementation : IVssImplementation
        {
            public IVssBackupComponents CreateVssBackupComponents() { return new BackupComponents(); }
        }
    }

    internal sealed class BackupComponents : IVssBackupComponents
    {
        private enum Mode { None, Backup, Restore }
        private Mode mode;
        private bool prepared;
        private Guid[] enabledWriters;
        private List<Metadata> metadata = new List<Metadata>();
        private List<VssWriterStatusInfo> status = new List<VssWriterStatusInfo>();

        public void InitializeForBackup(string xml) { Initialize(Mode.Backup); }
        public void InitializeForRestore(string xml)
        {
            if (string.IsNullOrEmpty(xml) || !xml.StartsWith("<BackupComponents"))
                throw new ArgumentException("The backup components document is missing or not one this service wrote.", "xml");
            Initialize(Mode.Restore);
        }

        /// <summary>The backup components document: the writers and components of the snapshot set.</summary>
        public string SaveAsXml()
        {
            Require(Mode.Backup);
            return new System.Xml.Linq.XElement("BackupComponents", metadata.Select(m => new System.Xml.Linq.XElement("Writer",
                new System.Xml.Linq.XAttribute("id", m.WriterId), m.Components.Select(c => new System.Xml.Linq.XElement("Component",
                    new System.Xml.Linq.XAttribute("logicalPath", c.LogicalPath ?? ""), new System.Xml.Linq.XAttribute("name", c.ComponentName)))))).ToString();
        }
        public void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport) { Require(Mode.Backup); }
        public void SetRestoreState(VssRestoreType restoreType) { Require(Mode.Restore); }
        public void EnableWriterClasses(Guid[] writerClassIds) { enabledWriters = writerClassIds; }

        public IVssAsyncResult BeginGatherWriterMetadata(AsyncCallback userCallback, object stateObject)
        {
            if (mode == Mode.None) throw new InvalidOperationException("The backup components object is not initialized.");
            lock (VssHost.Writers)
            {
                metadata = VssHost.Writers.Where(w => enabledWriters == null || enabledWriters.Contains(w.WriterId))
                    .Select(w => new Metadata(w)).ToList();
            }
            return Done(userCallback, stateObject);
        }

        public IVssAsyncResult BeginPrepareForBackup(AsyncCallback userCallback, object stateObject)
        {
            Require(Mode.Backup);
            prepared = true;
            return Done(userCallback, stateObject);
        }

        public IVssAsyncResult BeginDoSnapshotSet(AsyncCallback userCallback, object stateObject)
        {
            if (!prepared) throw new InvalidOperationException("PrepareForBackup must complete before the snapshot set.");
            foreach (Metadata m in metadata) m.Writer.State = VssWriterState.WaitingForBackupComplete;
            VssHost.SnapshotSetCount++;
            return Done(userCallback, stateObject);
        }

        public IVssAsyncResult BeginGatherWriterStatus(AsyncCallback userCallback, object stateObject)
        {
            status = metadata.Select(m => new VssWriterStatusInfo(m.Writer.Name, m.Writer.State)).ToList();
            return Done(userCallback, stateObject);
        }

        public IVssAsyncResult BeginPreRestore(AsyncCallback userCallback, object stateObject)
        {
            Require(Mode.Restore);
            foreach (Metadata m in metadata)
                foreach (Component c in m.Components.Where(c => c.IsSelectedForRestore))
                    c.PreRestoreFailureMsg = m.Writer.PreRestoreFailure;
            return Done(userCallback, stateObject);
        }

        public IVssAsyncResult BeginPostRestore(AsyncCallback userCallback, object stateObject)
        {
            Require(Mode.Restore);
            foreach (Metadata m in metadata)
                foreach (Component c in m.Components.Where(c => c.IsSelectedForRestore && c.FileStatus == VssFileRestoreStatus.All))
                    lock (m.Writer.RestoredComponents) m.Writer.RestoredComponents.Add(c.ComponentName);
            return Done(userCallback, stateObject);
        }

        // The work ran (or threw) in its Begin call: an End call has nothing left to report.
        public void EndGatherWriterMetadata(IAsyncResult asyncResult) { }
        public void EndPrepareForBackup(IAsyncResult asyncResult) { }
        public void EndGatherWriterStatus(IAsyncResult asyncResult) { }
        public void EndDoSnapshotSet(IAsyncResult asyncResult) { }
        public void EndPreRestore(IAsyncResult asyncResult) { }
        public void EndPostRestore(IAsyncResult asyncResult) { }

        public IList<IVssExamineWriterMetadata> WriterMetadata { get { return metadata.Cast<IVssExamineWriterMetadata>().ToList(); } }
        public IList<VssWriterStatusInfo> WriterStatus { get { return status; } }
        public IList<IVssWriterComponents> WriterComponents { get { return metadata.Cast<IVssWriterComponents>().ToList(); } }
        public void FreeWriterMetadata() { metadata = new List<Metadata>(); }
        public void FreeWriterStatus() { status = new List<VssWriterStatusInfo>(); }

        public void SetSelectedForRestore(Guid writerId, VssComponentType componentType, string logicalPath, string componentName, bool selectedForRestore)
        {
            Find(writerId, logicalPath, componentName).IsSelectedForRestore = selectedForRestore;
        }

        public void SetAdditionalRestores(Guid writerId, VssComponentType componentType, string logicalPath, string componentName, bool additionalResync)
        {
            Find(writerId, logicalPath, componentName);
        }

        public void SetFileRestoreStatus(Guid writerId, VssComponentType componentType, string logicalPath, string componentName, VssFileRestoreStatus status)
        {
            Find(writerId, logicalPath, componentName).FileStatus = status;
        }

        public void Dispose() { metadata = new List<Metadata>(); }

        private void Initialize(Mode newMode)
        {
            if (mode != Mode.None) throw new InvalidOperationException("The backup components object is already initialized.");
            mode = newMode;
        }

        private void Require(Mode required)
        {
            if (mode != required) throw new InvalidOperationException("The backup components object is not initialized for " + required + ".");
        }

        private Component Find(Guid writerId, string logicalPath, string componentName)
        {
            Component found = metadata.Where(m => m.WriterId == writerId).SelectMany(m => m.Components)
                .FirstOrDefault(c => c.ComponentName == componentName && (c.LogicalPath ?? "") == (logicalPath ?? ""));
            if (found == null) throw new VssObjectNotFoundException(string.Format("Component {0}\\{1} of writer {2} not found.", logicalPath, componentName, writerId));
            return found;
        }

        private static IVssAsyncResult Done(AsyncCallback userCallback, object stateObject)
        {
            var result = new Result(stateObject);
            if (userCallback != null) userCallback(result);
            return result;
        }

        private sealed class Result : IVssAsyncResult
        {
            private readonly ManualResetEvent done = new ManualResetEvent(true);
            internal Result(object state) { AsyncState = state; }
            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get { return done; } }
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
            public void Dispose() { done.Close(); }
        }

        private sealed class Metadata : IVssExamineWriterMetadata, IVssWriterComponents
        {
            internal readonly VssHostWriter Writer;
            internal readonly List<Component> Components;
            internal Metadata(VssHostWriter writer)
            {
                Writer = writer;
                Components = writer.Components.Select(c => new Component(c.Key, c.Value)).ToList();
            }
            public Guid WriterId { get { return Writer.WriterId; } }
            public Guid InstanceId { get { return Writer.InstanceId; } }
            IList<IVssWMComponent> IVssExamineWriterMetadata.Components { get { return Components.Cast<IVssWMComponent>().ToList(); } }
            IList<IVssComponent> IVssWriterComponents.Components { get { return Components.Cast<IVssComponent>().ToList(); } }
            public void Dispose() { }
        }

        private sealed class Component : IVssWMComponent, IVssComponent
        {
            internal Component(string logicalPath, string componentName) { LogicalPath = logicalPath; ComponentName = componentName; }
            public VssComponentType Type { get { return VssComponentType.Database; } }
            public string Caption { get { return ComponentName; } }
            public bool IsSelectable { get { return true; } }
            public VssComponentType ComponentType { get { return Type; } }
            public string LogicalPath { get; private set; }
            public string ComponentName { get; private set; }
            public string BackupStamp { get { return null; } }
            public bool IsSelectedForRestore { get; set; }
            public string PreRestoreFailureMsg { get; set; }
            public string PostRestoreFailureMsg { get { return null; } }
            internal VssFileRestoreStatus FileStatus;
            public void Dispose() { }
        }
    }
}
