// Plain stand-in for Bamboo.Prevalence.Util: takes snapshots of an engine on a timer and, after each,
// lets its clean-up policy remove the older snapshot files.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Bamboo.Prevalence.Util
{
    public interface ICleanUpPolicy
    {
        /// <summary>The files in the engine's folder that may be deleted after a snapshot.</summary>
        string[] SelectFiles(PrevalenceEngine engine);
    }

    /// <summary>Keeps only the newest snapshot.</summary>
    public sealed class CleanUpAllFilesPolicy : ICleanUpPolicy
    {
        public static readonly CleanUpAllFilesPolicy Default = new CleanUpAllFilesPolicy();

        public string[] SelectFiles(PrevalenceEngine engine)
        {
            return Directory.GetFiles(engine.PrevalenceBase, PrevalenceEngine.SnapshotPattern)
                .OrderBy(f => f, StringComparer.Ordinal).Reverse().Skip(1).ToArray();
        }
    }

    public sealed class SnapshotTaker : IDisposable
    {
        private readonly Timer timer;

        public SnapshotTaker(PrevalenceEngine engine, TimeSpan period, ICleanUpPolicy policy)
        {
            timer = new Timer(delegate
            {
                engine.TakeSnapshot();
                foreach (string file in policy.SelectFiles(engine))
                    File.Delete(file);
            }, null, period, period);
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
