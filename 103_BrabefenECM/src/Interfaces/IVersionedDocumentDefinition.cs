namespace Brabefen.ECM.Interfaces
{
    public interface IVersionedDocumentDefinition : IDocumentDefinition, IListItemDefinition, INodeDefinition
	{
        /// <summary>
        /// Returns an array of IDocumentDefinition objects for all document version
        /// </summary>
        IDocumentDefinition[] Versions { get; set; }
    }


}
