// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using System.Collections.Generic;
using Microsoft.BusinessData.Runtime;

namespace Microsoft.SharePoint.BusinessData.Runtime
{
    internal class EntityInstanceEnumerator : IEntityInstanceEnumerator
    {
        private readonly IEnumerator<IEntityInstance> m_inner;

        public EntityInstanceEnumerator(IEnumerable<IEntityInstance> instances) { m_inner = instances.GetEnumerator(); }

        public IEntityInstance Current { get { return m_inner.Current; } }
        object System.Collections.IEnumerator.Current { get { return Current; } }
        public bool MoveNext() { return m_inner.MoveNext(); }
        public void Reset() { m_inner.Reset(); }
        public void Dispose() { m_inner.Dispose(); }
    }
}
