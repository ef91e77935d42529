/*
 * Names the columns of a result row: a row key, node identity fields and metadata connection
 * fields.
 */
namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    public enum CdbResultsDataColumns
    {
        RowKey,
        NodeId,
        NodeDisplayName,
        MetadataGuid,
        MetadataServerName,
        MetadataDatabase,
        MetadataUserName,
        MetadataPassword
    }
}
