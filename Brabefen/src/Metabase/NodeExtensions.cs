using Brabefen.Explorer;

namespace Brabefen.Metabase
{
    public static class NodeExtensions
    {
        /// <summary>The record a node stands for, or null.</summary>
        public static Record GetRecord(this Node node)
        {
            ExplorerNode explorerNode = node as ExplorerNode;
            return explorerNode == null ? null : explorerNode.Record;
        }
    }
}
