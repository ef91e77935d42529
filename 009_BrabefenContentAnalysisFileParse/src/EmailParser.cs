/*
 * Reads email messages through Aspose.Email and exposes their attachments as sub-files. ParseFile
 * loads the message and converts it to MAPI form to get its body. It strips inline image
 * references from that body. The result is stored as PlainText and as overlapping word-window
 * paragraphs. The GetSubFileCollection overloads either return the attachment streams directly or
 * copy each attachment into storage next to the source file. They pair each stored file with a
 * display name. Errors are logged, and partial results are returned instead of an exception.
 */
using Aspose.Email.Mail;
using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brabefen.ContentAnalysis.FileParserCommands
{
    public class EmailParser : ParserBase
    {
        private readonly List<string> _listOfParagraph;
        private readonly ParsingRulesHelper _parsingRulesHelper;
        private readonly ITraceEventProvider _logger;
        private readonly StorageHelper _storageHelper;

        public EmailParser(int noOfWordsPerParagraph, int overLappingWordsInParagraph, ITraceEventProvider logger,
            IFileStorageProvider storageProvider)
        {
            AsposeLicenseCache.SetLicense<Aspose.Email.License>();
            // Marks this parser as one that can yield sub-files, namely the attachments.
            IsSubFileSupported = true;
            _listOfParagraph = new List<string>();
            _parsingRulesHelper = new ParsingRulesHelper(noOfWordsPerParagraph, overLappingWordsInParagraph);
            _logger = logger;
            _storageHelper = new StorageHelper(storageProvider);
        }
        public EmailParser(ITraceEventProvider logger, IFileStorageProvider storageProvider) : this(50, 25, logger, storageProvider)
        {
        }

        public override void ParseFile(Stream fileStream)
        {
            try
            {
                ReadEmailFile(fileStream);
                FileInformation.ListOfParagraphs = _listOfParagraph;
            }
            catch (Exception ex)
            {
                _logger.TraceError(new Exception($"{FileParserErrorMsg}: {FileId}.", ex));
            }
        }

        /// <summary>
        /// Returns each attachment's own ContentStream without copying it. A null input stream
        /// gives an empty list instead of an exception.
        /// </summary>
        public override List<Tuple<string, Stream>> GetSubFileCollection(Stream fileStream)
        {
            List<Tuple<string, Stream>> subFiles = new List<Tuple<string, Stream>>();
            if (fileStream == null)
            {
                return subFiles;
            }
            MailMessage message = MailMessage.Load(fileStream);
            if (message != null)
            {
                foreach (var attachment in message.Attachments)
                {
                    var attachmentName = attachment.Name;
                    // An attached email with media type message/rfc822, in any letter case, gets
                    // ".msg" appended. For example, an attachment named "Reply" becomes
                    // "Reply.msg".
                    if (attachment.ContentType != null && attachment.ContentType.MediaType != null &&
                        attachment.ContentType.MediaType.Equals("message/rfc822", StringComparison.OrdinalIgnoreCase))
                    {
                        attachmentName += ".msg";
                    }
                    subFiles.Add(new Tuple<string, Stream>(attachmentName, attachment.ContentStream));
                }
            }
            return subFiles;
        }

        /// <summary>
        /// Opens the stored file and hands it to the stream-and-location overload. If opening
        /// fails, the error is logged and an empty list is returned.
        /// </summary>
        public override List<Tuple<string, string>> GetSubFileCollection(string fileLocation)
        {
            List<Tuple<string, string>> subFiles = new List<Tuple<string, string>>();
            try
            {
                using (var fileStream = _storageHelper.GetStreamFromStorageLocation(fileLocation))
                {
                    subFiles = GetSubFileCollection(fileStream, fileLocation);
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
            }
            return subFiles;
        }

        /// <summary>
        /// Copies every attachment into the folder of fileLocation under a fresh file name. It
        /// returns pairs of the attachment name and the new storage path. A failure part way is
        /// logged, and the pairs stored so far are still returned.
        /// </summary>
        public override List<Tuple<string, string>> GetSubFileCollection(Stream fileStream, string fileLocation)
        {
            List<Tuple<string, string>> subFiles = new List<Tuple<string, string>>();
            try
            {
                string storageFolder = Path.GetDirectoryName(fileLocation);
                using (var mailMessage = MailMessage.Load(fileStream))
                {
                    var attachments = mailMessage?.Attachments;
                    foreach (var attachment in attachments ?? Enumerable.Empty<Attachment>())
                    {
                        var attachmentName = attachment.Name;
                        if (attachment.ContentType != null && attachment.ContentType.MediaType != null &&
                            attachment.ContentType.MediaType.Equals("message/rfc822", StringComparison.OrdinalIgnoreCase))
                        {
                            attachmentName += ".msg";
                        }

                        // The "n" format gives 32 hex digits without hyphens. Stored names
                        // therefore never clash with the attachment names.
                        string storageFilePath = Path.Combine(storageFolder, Guid.NewGuid().ToString("n"));
                        // EnsureStorageFile deletes any file already at the path and creates a new
                        // one, so the copy always starts from an empty file.
                        using (var fileStreamToStore = _storageHelper.EnsureStorageFile(storageFilePath).OpenWrite())
                        {
                            attachment.ContentStream.CopyTo(fileStreamToStore);
                        }
                        subFiles.Add(new Tuple<string, string>(attachmentName, storageFilePath));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
            }
            return subFiles;
        }

        private void ReadEmailFile(Stream fileStream)
        {
            using (MailMessage mailMessage = MailMessage.Load(fileStream))
            {
                if (mailMessage == null)
                {
                    _logger.TraceError(new Exception($"Mail Message object is NULL for msg file"));
                    return;
                }

                // The message is converted to a Unicode MAPI message with the signature kept, and
                // its Body is used as the text. The MAPI object is disposed right after the body
                // is read.
                Aspose.Email.Outlook.MapiConversionOptions options = new Aspose.Email.Outlook.MapiConversionOptions(Aspose.Email.Outlook.OutlookMessageFormat.Unicode);
                options.PreserveSignature = true;
                string messageBody = null;
                using (var mapiMessage = Aspose.Email.Outlook.MapiMessage.FromMailMessage(mailMessage, options))
                {
                    messageBody = mapiMessage?.Body;
                }
                if (messageBody == null)
                {
                    _logger.TraceError(new Exception($"Mapi Message object is NULL for msg file"));
                    return;
                }

                // An empty body leaves PlainText and the paragraph list untouched, without
                // logging.
                if (messageBody.Length > 0)
                {
                    // Inline image placeholders are removed before the text is stored. Otherwise
                    // they would count as words in the windows.
                    messageBody = RemoveImageTags(mailMessage.LinkedResources, messageBody);
                    FileInformation.PlainText = messageBody.Trim();
                    _listOfParagraph.AddRange(_parsingRulesHelper.ParseByWordsOverlappingRule(messageBody));
                }
            }
        }

        /// <summary>
        /// Removes every "[cid:ContentId]" marker of the message's linked resources from the body.
        /// For example, a resource with ContentId "img1" removes each "[cid:img1]". Resources whose
        /// marker does not appear leave the body unchanged.
        /// </summary>
        private string RemoveImageTags(Aspose.Email.Mail.LinkedResourceCollection mailResources, string messageBody)
        {
            var body = messageBody;
            foreach (LinkedResource item in mailResources)
            {
                var contentIdReference = string.Format("{0}{1}{2}", "[cid:", item.ContentId, "]");
                if (body.Contains(contentIdReference))
                {
                    body = body.Replace(contentIdReference, string.Empty);
                }
            }
            return body;
        }
    }
}
