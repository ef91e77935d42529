// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint.BusinessData.Runtime;

namespace Microsoft.SharePoint.BusinessData.MetadataModel
{
    public class MethodInstance : IMethodInstance
    {
        private readonly IFilter[] m_filters;

        public MethodInstance(string name, MethodInstanceType type, params IFilter[] filters)
        {
            Name = name;
            MethodInstanceType = type;
            m_filters = filters;
        }

        public string Name { get; private set; }
        public MethodInstanceType MethodInstanceType { get; private set; }

        public IFilterCollection GetFilters()
        {
            var filters = new FilterCollection();
            filters.AddRange(m_filters);
            return filters;
        }
    }
}
