/*
 * Holds an attachment's content stream, file name and MIME type. Disposing it closes and disposes
 * that stream, so the attachment owns it.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using System.IO;

namespace Brabefen.Cloud.Core.Server.Models
{
    public class EmailAttachment : IEmailAttachment
    {
        public Stream Stream { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }

        public void Dispose()
        {
            // With no stream set, Dispose does nothing.
            if (Stream != null)
            {
                Stream.Close();
                Stream.Dispose();
            }
        }
    }
}
