/*
 * Redacts PDF documents. After optional metadata redaction and form-field redaction, each page is
 * searched for the wish-list pattern. Every text fragment found is overwritten with a run of the
 * configured character, drawn in the configured color on a background of the same color. The
 * document is saved in the format taken from the file type, and password errors become the
 * contract's exception.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Aspose.Pdf;
using Aspose.Pdf.Forms;
using Aspose.Pdf.Text;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Redaction.Contracts;
using RedactionContract = Brabefen.Cloud.Redaction.Contracts;

namespace Brabefen.Cloud.Redaction.Commands
{
    public sealed partial class Pdf : RedactionBase
    {
        public Pdf(string fileType, RedactionCommandOptions redactionCommandOptions, ITraceEventProvider logger) : base(redactionCommandOptions, logger)
        {
            AsposeLicenseCache.SetLicense<License>();
            _format = _format.GetFileType(fileType);                      
        }

        public override void Redaction(Stream inStream, Stream outStream)
        {
            Guard.ArgumentNotNull(inStream, nameof(inStream));
            Guard.ArgumentNotNull(outStream, nameof(outStream));

            try
            {
                using (Document document = new Document(inStream))
                {
                    if (RedactionOptions.CanCleanAuthorship)
                        RedactMetadata(document);

                    if (document.Form?.Fields != null) 
                        RedactFormFields(document.Form?.Fields);

                    foreach (Page page in document.Pages)
                    {
                        // A new absorber per page keeps each page's fragments separate; the true
                        // argument to TextSearchOptions turns on regular-expression search with
                        // the wish-list pattern.
                        TextFragmentAbsorber textFragmentAbsorber = new TextFragmentAbsorber(RegexPattern, new TextSearchOptions(true));
                        textFragmentAbsorber.ExtractionOptions.FormattingMode = TextExtractionOptions.TextFormattingMode.MemorySaving;
                        page.Accept(textFragmentAbsorber);

                        foreach (TextFragment textFragment in textFragmentAbsorber.TextFragments)
                        {
                            // The mask has the fragment's length, e.g. "Smith" with character 'X'
                            // gives "XXXXX"; RedactContent then replaces each base-Regex match
                            // with it, so a fragment the absorber found but Regex does not match
                            // stays unchanged.
                            string blurString = new string(RedactionOptions.Character, textFragment.Text.Length);
                            textFragment.Text = RedactContent<Pdf>(textFragment.Text, Regex, blurString);
                            textFragment.TextState.ForegroundColor = Aspose.Pdf.Color.FromRgb(RedactionOptions.Color);
                            textFragment.TextState.BackgroundColor = Aspose.Pdf.Color.FromRgb(RedactionOptions.Color);
                        }
                        // The page's memory is released right after it is processed, which keeps
                        // memory use bounded on large documents.
                        page.FreeMemory();
                        page.Dispose();
                    }
                    document.Save(outStream, _format);
                }
            }
            catch (Exception exception)
            {
                if (exception is InvalidPasswordException)
                    throw new PasswordProtectedException();

                throw;
            }
        }

        private void RedactMetadata(Aspose.Pdf.Document doc)
        {
            doc.Info.Author = RedactContent<Pdf>(doc.Info.Author, Regex, RedactionOptions.ReplacementText);
            doc.Info.Subject = RedactContent<Pdf>(doc.Info.Subject, Regex, RedactionOptions.ReplacementText);
            doc.Info.Title = RedactContent<Pdf>(doc.Info.Title, Regex, RedactionOptions.ReplacementText);
        }

        private readonly SaveFormat _format;
    }
}
