// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>Marks a field of a persisted object that the configuration database keeps; this in-memory farm keeps the object itself.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistedAttribute : Attribute
    {
    }
}
