namespace Brabefen.Explorer
{
    /// <summary>The top node of one connection in the explorer.</summary>
    public abstract class Connection : ExplorerNode
    {
    }
}
