namespace Brabefen.Cloud.Redaction.Contracts.Interfaces
{
    using System.IO;

    /// <summary>
    /// Base interface for redaction
    /// </summary>
    public interface IRedaction
    {
        /// <summary>
        /// Gets or sets the replacement settings for the redaction.
        /// </summary>
        RedactionCommandOptions RedactionOptions { get; set; }

        /// <summary>
        /// Gets or sets the threshold for the file size
        /// </summary>
        uint FileSizeThreshold { get; set; }

        /// <summary>
        /// Gets or sets the threshold for the number of words in the wish list
        /// </summary>
        uint WishlistThreshold { get; set; }

        /// <summary>
        /// Redacts the specified file types.
        /// </summary>
        /// <param name="inStream">The input stream.</param>
        /// <param name="outStream">The output stream.</param>
        void Redaction(Stream inStream, Stream outStream);

    }
}
