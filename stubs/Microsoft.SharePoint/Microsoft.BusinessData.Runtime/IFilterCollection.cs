// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using System.Collections.Generic;

namespace Microsoft.BusinessData.Runtime
{
    public interface IFilterCollection : IList<IFilter>
    {
    }
}
