// Plain stand-in for the Windows Volume Shadow Copy service behind AlphaVSS: the writers registered on
// this machine, held in memory. The host (or a test) registers writers; backups and restores record here.
using System;
using System.Collections.Generic;

namespace Alphaleonis.Win32.Vss
{
    public static class VssHost
    {
        private static readonly List<VssHostWriter> writers = new List<VssHostWriter>();

        public static IList<VssHostWriter> Writers { get { return writers; } }

        /// <summary>Number of snapshot sets taken since start.</summary>
        public static int SnapshotSetCount { get; internal set; }

        public static VssHostWriter AddWriter(Guid writerId, string name)
        {
            var writer = new VssHostWriter(writerId, name);
            lock (writers) writers.Add(writer);
            return writer;
        }
    }

    /// <summary>One registered VSS writer and the components it reports.</summary>
    public sealed class VssHostWriter
    {
        internal VssHostWriter(Guid writerId, string name)
        {
            WriterId = writerId; Name = name; InstanceId = Guid.NewGuid(); State = VssWriterState.Stable;
            Components = new List<KeyValuePair<string, string>>();
            RestoredComponents = new List<string>();
        }

        public Guid WriterId { get; private set; }
        public Guid InstanceId { get; private set; }
        public string Name { get; private set; }
        public VssWriterState State { get; set; }
        /// <summary>Logical path and name of each component.</summary>
        public List<KeyValuePair<string, string>> Components { get; private set; }
        /// <summary>Set to make the writer refuse PreRestore with this message.</summary>
        public string PreRestoreFailure { get; set; }
        /// <summary>Components whose files were restored and reported to the writer in PostRestore.</summary>
        public List<string> RestoredComponents { get; private set; }

        public VssHostWriter AddComponent(string logicalPath, string componentName)
        {
            Components.Add(new KeyValuePair<string, string>(logicalPath, componentName));
            return this;
        }
    }
}
