namespace Brabefen.Explorer
{
    /// <summary>The top node of one connection in the explorer.</summary>
    public abstract class Connection : ExplorerNode
    {
        /// <summary>The XML that rebuilds this connection; equal strings name the same connection.</summary>
        public virtual string ConnectionString
        {
            get { return XML; }
        }
    }
}
