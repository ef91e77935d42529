// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>Makes a context current on this thread until disposed, then restores the previous one.</summary>
    public sealed class SPServiceContextScope : IDisposable
    {
        private readonly SPServiceContext m_previous;

        public SPServiceContextScope(SPServiceContext context)
        {
            m_previous = SPServiceContext.Current;
            SPServiceContext.Current = context;
        }

        public void Dispose() { SPServiceContext.Current = m_previous; }
    }
}
