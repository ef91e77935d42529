namespace Brabefen.ECM.Interfaces
{
    /// <summary>The definition of a list item to write: its source node and its XML.</summary>
    public interface IListItemDefinition : INodeDefinition
    {
    }
}
