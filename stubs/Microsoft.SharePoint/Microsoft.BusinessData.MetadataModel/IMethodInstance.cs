// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using Microsoft.BusinessData.Runtime;

namespace Microsoft.BusinessData.MetadataModel
{
    public interface IMethodInstance
    {
        string Name { get; }
        MethodInstanceType MethodInstanceType { get; }
        /// <summary>The method instance's own filter objects.</summary>
        IFilterCollection GetFilters();
    }
}
