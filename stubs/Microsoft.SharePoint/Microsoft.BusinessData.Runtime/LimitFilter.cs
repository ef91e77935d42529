// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
namespace Microsoft.BusinessData.Runtime
{
    /// <summary>Caps the number of items a Finder returns.</summary>
    public class LimitFilter : IFilter
    {
        public LimitFilter(string name, uint value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public uint Value { get; set; }
    }
}
