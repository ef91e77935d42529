using System;
using System.Collections;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// An earlier version of a list item: its label, when it was made, and the field values it had (keyed by field id).
    /// </summary>
    [Serializable]
    internal sealed class InternalPBListItemVersion
    {
        internal string VersionLabel { get; private set; }
        internal DateTime Created { get; private set; }
        internal Hashtable FieldValues { get; private set; }

        internal InternalPBListItemVersion(string versionLabel, DateTime created, Hashtable fieldValues)
        {
            VersionLabel = versionLabel;
            Created = created;
            FieldValues = fieldValues;
        }
    }
}
