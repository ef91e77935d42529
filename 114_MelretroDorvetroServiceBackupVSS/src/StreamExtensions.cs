using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Melretro.Dorvetro.Service.Backup.VSS
{
    internal static class StreamExtensions
    {
        /// <summary>The object a stream holds, as BinaryFormatter wrote it.</summary>
        internal static T Convert<T>(this Stream stream)
        {
            return (T)new BinaryFormatter().Deserialize(stream);
        }
    }
}
