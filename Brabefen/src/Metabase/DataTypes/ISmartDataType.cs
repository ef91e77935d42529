namespace Brabefen.Metabase.DataTypes
{
    /// <summary>A column value type with its own settings and stored form.</summary>
    public interface ISmartDataType
    {
        string Serialize();
        void Deserialize(string serializedValue);
        string SerializeToUserFriendlyString(bool isExcelFile);
    }
}
