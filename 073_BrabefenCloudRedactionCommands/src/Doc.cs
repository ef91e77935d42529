/*
 * Redacts word-processing documents. The stream is loaded, and every match of the base class's
 * wish-list pattern across the document range is replaced with the replacement text in the
 * configured font color. Built-in properties are optionally redacted, and the result is saved in
 * the format chosen from the file type in the constructor. Password and regex-timeout failures are
 * rethrown as the contract's own exception types.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Aspose.Words;
using Aspose.Words.Replacing;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Redaction.Contracts;
using RedactionContract = Brabefen.Cloud.Redaction.Contracts;

namespace Brabefen.Cloud.Redaction.Commands
{
    public sealed class Doc : RedactionBase
    {
        public Doc(string fileType, RedactionCommandOptions redactionCommandOptions, ITraceEventProvider logger) : base(redactionCommandOptions, logger)
        {
            AsposeLicenseCache.SetLicense<License>();
            // _format starts as the enum default and only lets GetFileType infer the enum type; an
            // unsupported extension throws here, before any stream is read.
            _format = _format.GetFileType(fileType);                      
        }

        public override void Redaction(Stream inStream, Stream outStream)
        {
            Guard.ArgumentNotNull(inStream, nameof(inStream));
            Guard.ArgumentNotNull(outStream, nameof(outStream));
            try
            {
                FindReplaceOptions options = new FindReplaceOptions();
                options.ApplyFont.Color = RedactionOptions.Color;
                Document doc = new Document(inStream);
                // This Regex has a five-minute timeout, while the base-class Regex used for
                // metadata has a one-second one; both share the same pattern.
                Regex regex = new Regex(RegexPattern, RegexOptions.None, new TimeSpan(0, 5, 0));
                doc.Range.Replace(regex, RedactionOptions.ReplacementText, options);

                if (RedactionOptions.CanCleanAuthorship) 
                    RedactMetadata(doc);
                
                doc.Save(outStream, _format);
            }
            catch (Exception exception)
            {
                if (exception is IncorrectPasswordException) throw new PasswordProtectedException();

                // The timeout is rewrapped with the pattern in its message and the original as
                // inner exception; other exceptions keep their stack trace through the bare throw.
                if (exception is RegexMatchTimeoutException)
                   throw new RegexMatchTimeoutException($"Doc Redaction - Regex Timeout for '{RegexPattern}'", exception);

                throw;
            }
        }

        private void RedactMetadata(Aspose.Words.Document doc)
        {
            Aspose.Words.Properties.BuiltInDocumentProperties metaData = doc.BuiltInDocumentProperties;

            metaData.Author = RedactContent<Doc>(metaData.Author, Regex, RedactionOptions.ReplacementText);
            metaData.LastSavedBy = RedactContent<Doc>(metaData.LastSavedBy, Regex, RedactionOptions.ReplacementText);
            metaData.Subject = RedactContent<Doc>(metaData.Subject, Regex, RedactionOptions.ReplacementText);
            metaData.Title = RedactContent<Doc>(metaData.Title, Regex, RedactionOptions.ReplacementText);
            metaData.Comments = RedactContent<Doc>(metaData.Comments, Regex, RedactionOptions.ReplacementText);
        }

        private readonly SaveFormat _format;
    }
}
