/*
 * Bundles a PowerShell pipeline, a file name and an optional XML depth into a read-only object
 * that is set once at construction.
 */
using System.Management.Automation;

#pragma warning disable 1591

namespace Melretro.Dorvetro.Service.Backup.VSS.Backup.PowerShell
{
    #region PipelineDescriptor

    internal sealed class PipelineDescriptor
    {
        /// <summary>
        /// The type is written out in full because, inside this namespace, a bare PowerShell would
        /// resolve to the enclosing namespace instead.
        /// </summary>
        private readonly System.Management.Automation.PowerShell pipeline;
        private readonly string filename;
        /// <summary>
        /// Null when the caller supplies no depth.
        /// </summary>
        private readonly int? convertToXmlDepth;

        internal System.Management.Automation.PowerShell Pipeline { get { return pipeline; } }
        internal string Filename { get { return filename; } }
        internal int? ConvertToXmlDepth { get { return convertToXmlDepth; } }

        internal PipelineDescriptor(System.Management.Automation.PowerShell pipeline, string filename, int? convertToXmlDepth)
        {
            this.pipeline = pipeline;
            this.filename = filename;
            this.convertToXmlDepth = convertToXmlDepth;
        }
    }

    #endregion
}
