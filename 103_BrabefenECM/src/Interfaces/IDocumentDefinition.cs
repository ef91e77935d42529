namespace Brabefen.ECM.Interfaces
{
    public interface IDocumentDefinition : IListItemDefinition
    {
        /// <summary>
        /// Gets or sets the document's content
        /// </summary>
		byte[] Content { get; set; }
    }


}
