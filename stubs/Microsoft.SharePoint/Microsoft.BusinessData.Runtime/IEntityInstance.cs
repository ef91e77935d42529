// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using System.Data;

namespace Microsoft.BusinessData.Runtime
{
    public interface IEntityInstance
    {
        /// <summary>One row: the item's fields plus a BdcIdentity column with its serialized identity.</summary>
        DataTable EntityAsFormattedDataTable { get; }
        Identity GetIdentity();
    }
}
