/*
 * Exposes a definition's attachment contents keyed by string, settable as a whole.
 */
using System.Collections.Generic;

namespace Brabefen.ECM.Interfaces
{
    public interface ISupportsAttachments
    {
        /// <summary>
        /// Attachment contents
        /// </summary>
        IDictionary<string, byte[]> Attachments { get; set; }
    }
}
