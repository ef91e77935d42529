// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using System.Data;
using System.Linq;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint.BusinessData.MetadataModel;

namespace Microsoft.SharePoint.BusinessData.Runtime
{
    /// <summary>One item of an in-memory entity.</summary>
    public class EntityInstance : IEntityInstance
    {
        private readonly Entity m_entity;
        private readonly DataRow m_row;

        public EntityInstance(Entity entity, DataRow row)
        {
            m_entity = entity;
            m_row = row;
        }

        public Identity GetIdentity()
        {
            return new Identity(m_entity.IdentifierColumns.Select(c => m_row[c]).ToArray());
        }

        public DataTable EntityAsFormattedDataTable
        {
            get
            {
                var table = m_row.Table.Clone();
                table.Columns.Add("BdcIdentity", typeof(string));
                var row = table.NewRow();
                foreach (DataColumn column in m_row.Table.Columns) row[column.ColumnName] = m_row[column];
                row["BdcIdentity"] = GetIdentity().Serialize();
                table.Rows.Add(row);
                return table;
            }
        }
    }
}
