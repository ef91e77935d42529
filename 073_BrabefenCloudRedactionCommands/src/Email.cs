/*
 * Redacts email messages. The stream is loaded as a mail message and converted to a MAPI message,
 * then either the text nodes of its HTML body or its plain body are redacted. Attachments are
 * optionally redacted by handing each to the command CommandResolver returns for its extension.
 * The message is saved as EML or MSG according to the file type given at construction. Only regex
 * timeouts are rewrapped; other failures propagate unchanged.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using HtmlAgilityPack;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Redaction.Contracts;
using Brabefen.Cloud.Redaction.Contracts.Interfaces;
using Brabefen.Cloud.Redaction.Unity;
using Brabefen.Cloud.Streams;
using RedactionResult = Brabefen.Cloud.Redaction.Contracts.RedactionCommandOptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Redaction.Commands
{
    public class Email : RedactionBase
    {
        public Email(string fileType, RedactionResult redactionCommandOptions, ITraceEventProvider logger, CancellationToken ct) : base(redactionCommandOptions, logger)
        {
            AsposeLicenseCache.SetLicense<License>();
            _ct = ct;
            _fileType = fileType;
        }

        public override void Redaction(Stream inStream, Stream outStream)
        {
            Guard.ArgumentNotNull(inStream, nameof(inStream));
            Guard.ArgumentNotNull(outStream, nameof(outStream));

            try
            {
                using (MailMessage message = MailMessage.Load(inStream))
                {
                    MapiConversionOptions options = new MapiConversionOptions(OutlookMessageFormat.Unicode) {
                        PreserveSignature = true
                    };

                    using (MapiMessage mapiMessage = MapiMessage.FromMailMessage(message, options))
                    {
                        string bodyContent = null;

                        if (mapiMessage.BodyType == BodyContentType.Html)
                        {
                            // Each match in an HTML body becomes a font element named after the
                            // configured color, e.g. Color Black and text [REDACTED] give <font
                            // color='Black'>[REDACTED]</font>.
                            string replacement = $"<font color='{RedactionOptions.Color.Name}'>{RedactionOptions.ReplacementText}</font>";
                            bodyContent = RedactHtmlContent(mapiMessage.BodyHtml ?? string.Empty, replacement);
                        }
                        else
                        {
                            // A null body becomes an empty string, which RedactContent returns
                            // unchanged.
                            bodyContent = RedactContent<Email>(mapiMessage.Body ?? string.Empty, Regex, RedactionOptions.ReplacementText);
                        }

                        if (RedactionOptions.CanRedactChildFiles && mapiMessage.Attachments.Any())//Email Attachment
                        {
                            // Attachments are redacted by blocking on the async method, and this
                            // finishes before the body is written back and the message saved.
                            RedactEmailAttachments(mapiMessage).GetAwaiter().GetResult();
                        }

                        // Any file type other than exactly "eml", compared case-sensitively, is
                        // saved as an Outlook MSG.
                        SaveOptions saveOptions = _fileType.Equals("eml") ?
                                                  SaveOptions.CreateSaveOptions(MailMessageSaveType.EmlFormat) :
                                                  SaveOptions.CreateSaveOptions(MailMessageSaveType.OutlookMessageFormat);
                        // If the HTML result is empty, the else branch assigns it to Body instead
                        // of calling SetBodyContent.
                        if (mapiMessage.BodyType == BodyContentType.Html && !string.IsNullOrEmpty(bodyContent))
                            mapiMessage.SetBodyContent(bodyContent, BodyContentType.Html);
                        else
                            mapiMessage.Body = bodyContent;
                        mapiMessage.Save(outStream, saveOptions);
                    }
                }
            }
            catch(Exception exception)
            {
                if (exception is RegexMatchTimeoutException)
                    throw new RegexMatchTimeoutException($"Email Redaction - Regex Timeout for '{RegexPattern}'", exception);

                throw;
            }
        }

        private string RedactHtmlContent(string content, string replacement)
        {
            HtmlDocument htmlDocument = new HtmlDocument();
            htmlDocument.LoadHtml(content);
            // The XPath selects only text nodes under body that have non-whitespace content, so
            // tags, attributes and head text are left as they are; SelectNodes returns null when
            // nothing matches, hence the empty fallback.
            var textNodes = htmlDocument.DocumentNode.SelectNodes("//body//text()[normalize-space()]")?.OfType<HtmlTextNode>() ?? Enumerable.Empty<HtmlTextNode>();//Redact textnodes within html body

            foreach (HtmlTextNode textNode in textNodes)
            {
                // Each node is redacted on its own, so a wish-list phrase split across elements,
                // e.g. half bold and half plain, is not matched.
                textNode.Text = RedactContent<Email>(textNode.Text, Regex, replacement);
            }
            using (var stringWriter = new StringWriter())
            {
                htmlDocument.Save(stringWriter);
                return stringWriter.ToString();
            }
        }

        private async Task RedactEmailAttachments(MapiMessage mapiMessage)
        {
            // The attachments are copied to a list because the loop adds to and removes from the
            // live collection.
            var emailAttachments = mapiMessage.Attachments.ToList();
            
            foreach (MapiAttachment emailAttachment in emailAttachments)
            {
                string fileExtension = emailAttachment.Extension ?? string.Empty;

                // The MIME tag is compared case-insensitively; an attached message gets the msg
                // extension here and a .msg suffix on its file name later.
                if (emailAttachment.MimeTag.Equals(_msgMimeType, StringComparison.OrdinalIgnoreCase))//.msg attachment for .eml files has no extension. Explicitly appending .msg
                    fileExtension = ".msg";

                fileExtension = fileExtension.TrimStart('.');//remove 1st character '.'(dot) to get parser
                 
                // When GetCommand returns null, the attachment is left as it was.
                IRedaction redactionParser = CommandResolver.GetCommand(fileExtension, RedactionOptions, Logger, _ct);

                if (redactionParser != null)//If Redactor found
                {
                    using (var actualStream = new TempStream(4194304))//Create tempstream to dump original file byte array
                    {
                        // When BinaryData is null, the embedded object's data is used as the
                        // attachment bytes.
                        var content = emailAttachment.BinaryData ?? emailAttachment.ObjectData.Data;
                        await actualStream.WriteAsync(content, 0, content.Length, _ct).ConfigureAwait(false);
                        actualStream.Seek(0, SeekOrigin.Begin);//Move stream position to 0 

                        using (var redactedStream = new TempStream(4194304))//Create temporary stream for redacted file
                        {
                            // Exceptions from the nested command, including password and timeout
                            // ones, propagate and abort the whole email redaction.
                            redactionParser.Redaction(actualStream, redactedStream); //passing original file and recevies redacted file in chunks

                            redactedStream.Seek(0, SeekOrigin.Begin);//Move stream position to 0 

                            byte[] updatedFile = new byte[redactedStream.Length];///Allocate byte array the size of redacted file
                            await redactedStream.ReadAsync(updatedFile, 0, (int)redactedStream.Length, _ct).ConfigureAwait(false);
                            string attachmentFileName = emailAttachment.MimeTag.Equals(_msgMimeType, StringComparison.OrdinalIgnoreCase) ? emailAttachment.LongFileName + ".msg" : emailAttachment.LongFileName;
                            // The redacted copy is added from its name and bytes only, and the
                            // original is then removed.
                            mapiMessage.Attachments.Add(attachmentFileName, updatedFile);//Add updated file to attachments.
                            mapiMessage.Attachments.Remove(emailAttachment);//Remove original attachment

                        }
                    }
                }
            }
        }

        private readonly string _fileType;
        private readonly CancellationToken _ct;
        /// <summary>
        /// MIME type that marks an attached email message.
        /// </summary>
        private const string _msgMimeType = "message/rfc822";
    }
}
