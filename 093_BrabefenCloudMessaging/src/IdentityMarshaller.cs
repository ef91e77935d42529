using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Marshalling;

namespace Brabefen.Cloud.Messaging
{
    /// <summary>
    /// Marshals the input and output without any change or compression.
    /// </summary>
	public class IdentityMarshaller : IMarshaller
    {
        #region Methods

        /// <summary>
        /// Reads and returns the content without processing.
        /// </summary>
		public Task<Stream> ReadAsync(Stream content, CancellationToken token)
        {
            return Task.FromResult(content);
        }

        /// <summary>
        /// Write and returns the content without processing.
        /// </summary>
		public Task<Stream> WriteAsync(Stream content, CancellationToken token)
        {
            return Task.FromResult(content);

        }
        #endregion

        #region Properties

        /// <summary>
        /// A unique identifier of this marshalling type, identity by default.
        /// </summary>
        public string Descriptor { get { return "identity"; } }

        #endregion Properties
    }
}
