namespace Brabefen.Metabase.Interfaces
{
    /// <summary>A set of names looked up by key (the properties a menu shows checked).</summary>
    public interface IStringHash
    {
        bool ContainsKey(string key);
    }
}
