using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// A web part of a web part page: its exported definition and where it sits on the page.
    /// </summary>
    [Serializable]
    internal sealed class InternalPBWebPart : InternalPBSerializedObject
    {
        internal string ExportXml { get; private set; }
        internal string ZoneId { get; private set; }
        internal int ZoneIndex { get; private set; }
        internal List<InternalPBWebPartConnection> Connections { get; private set; }

        internal InternalPBWebPart(Guid id) : base(id) { }

        internal InternalPBWebPart(Guid id, string title, string exportXml, string zoneId, int zoneIndex)
            : base(id, title)
        {
            ExportXml = exportXml;
            ZoneId = zoneId;
            ZoneIndex = zoneIndex;
            Connections = new List<InternalPBWebPartConnection>();
        }
    }
}
