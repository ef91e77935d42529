/*
 * A multi-threaded queue of pipeline descriptors whose base queue is constructed with
 * MaxQueueSize, which is 4.
 */
using System.Management.Automation.Runspaces;
using Melretro.IO;

namespace Melretro.Dorvetro.Service.Backup.VSS.Backup.PowerShell
{
    internal sealed class PipelineQueue : MultiThreadedQueue<PipelineDescriptor>
    {
        internal const int MaxQueueSize = 4;

        internal PipelineQueue()
            : base(MaxQueueSize)
        {
        }
    }
}
