using Brabefen.Explorer;

namespace Brabefen.Website
{
    /// <summary>A web document in the explorer. A Metabase record is one: the website widgets take the selected rows of a
    /// workspace as DocumentNodes and reach each row's record through Record.</summary>
    public abstract class DocumentNode : ListItem
    {
    }
}
