namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    public enum ResultsDataColumns
    {
        RowKey,
        ItemName,
        ItemParentPath,
        BackupSetDateTime,
        BackupSetGuid,
        ItemGuid,
        TopLevelObjectGuid,
        IsOversize,
        Metadata,
        SpNodeUrl
    }
}
