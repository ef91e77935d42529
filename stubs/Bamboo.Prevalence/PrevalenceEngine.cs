// Plain stand-in for Bamboo.Prevalence: the engine keeps one prevalent system object and writes it to
// snapshot files under its folder; a new engine starts from the newest snapshot there. There is no command
// journal: changes made since the last snapshot are not kept across a crash.
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace Bamboo.Prevalence
{
    public class PrevalenceEngine
    {
        internal const string SnapshotPattern = "*.snapshot";
        private readonly object syncRoot = new object();

        internal PrevalenceEngine(Type systemType, string prevalenceBase)
        {
            PrevalenceBase = prevalenceBase;
            Directory.CreateDirectory(prevalenceBase);
            string latest = Directory.GetFiles(prevalenceBase, SnapshotPattern).OrderBy(f => f, StringComparer.Ordinal).LastOrDefault();
            if (latest == null)
            {
                PrevalentSystem = Activator.CreateInstance(systemType, true);
                return;
            }
            using (var stream = File.OpenRead(latest))
            {
                PrevalentSystem = new BinaryFormatter().Deserialize(stream);
            }
            if (!systemType.IsInstanceOfType(PrevalentSystem))
                throw new InvalidDataException(string.Format("Snapshot {0} does not hold a {1}.", latest, systemType));
        }

        public object PrevalentSystem { get; private set; }

        public string PrevalenceBase { get; private set; }

        /// <summary>Writes the system to a new snapshot file named after the time, newest last.</summary>
        public void TakeSnapshot()
        {
            lock (syncRoot)
            {
                string path = Path.Combine(PrevalenceBase, DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + ".snapshot");
                string temp = path + ".tmp";
                using (var stream = File.Create(temp))
                {
                    new BinaryFormatter().Serialize(stream, PrevalentSystem);
                }
                File.Move(temp, path);
            }
        }

        /// <summary>Releases the engine's files (this stand-in keeps none open between calls).</summary>
        public void HandsOff()
        {
        }
    }

    public class TransparentPrevalenceEngine : PrevalenceEngine
    {
        internal TransparentPrevalenceEngine(Type systemType, string prevalenceBase) : base(systemType, prevalenceBase) { }
    }

    public static class PrevalenceActivator
    {
        public static TransparentPrevalenceEngine CreateTransparentEngine(Type systemType, string prevalenceBase)
        {
            return new TransparentPrevalenceEngine(systemType, prevalenceBase);
        }
    }

}

namespace Bamboo.Prevalence.Attributes
{
    /// <summary>Marks a method of the prevalent system that only reads.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class QueryAttribute : Attribute { }
}

namespace Bamboo.Prevalence.Configuration
{
    public static class PrevalenceSettings
    {
        /// <summary>Whether each command is flushed to disk at once (kept for callers; snapshots are always flushed).</summary>
        public static bool FlushAfterCommand { get; set; }
    }
}
