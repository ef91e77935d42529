/*
 * Extracts the text of a PDF through Aspose.Pdf. Pages are processed one at a time. The text
 * segments and form fields of each page go into one builder, and the page's resources are released
 * before the next page. The trimmed text becomes PlainText and is cut into overlapping word-window
 * paragraphs. ParseFile logs all errors and flags IsPasswordProtected when Aspose reports an
 * invalid password.
 */
using Aspose.Pdf;
using Aspose.Pdf.Forms;
using Aspose.Pdf.Text;
using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Brabefen.ContentAnalysis.FileParserCommands
{
    public partial class PdfParser : ParserBase
    {
        private readonly List<string> _listOfParagraph;
        private readonly ParsingRulesHelper _parsingRulesHelper;
        private readonly ITraceEventProvider _logger;
        public PdfParser(int noOfWordsPerParagraph, int overLappingWordsInParagraph, ITraceEventProvider logger)
        {
            AsposeLicenseCache.SetLicense<License>();
            _listOfParagraph = new List<string>();
            _parsingRulesHelper = new ParsingRulesHelper(noOfWordsPerParagraph, overLappingWordsInParagraph);
            _logger = logger;
        }
        public PdfParser(ITraceEventProvider logger) : this(50, 25, logger)
        {
        }

        public override void ParseFile(Stream fileStream)
        {
            try
            {
                ReadPdfFile(fileStream);
                FileInformation.ListOfParagraphs = _listOfParagraph;
            }
            catch (InvalidPasswordException ex)
            {
                _logger.TraceError(new Exception($"{FileParserErrorMsg}: {FileId}.", ex));
                IsPasswordProtected = true;
            }
            catch (Exception ex)
            {
                _logger.TraceError(new Exception($"{FileParserErrorMsg}: {FileId}.", ex));
            }
        }

        private void ReadPdfFile(Stream fileStream)
        {
            var sb = new StringBuilder();
            using (Document doc = new Document(fileStream))
            {
                foreach (Page page in doc.Pages)
                {
                    // A new absorber is made for each page, so fragments from earlier pages are
                    // not collected again.
                    TextFragmentAbsorber textFragment = new TextFragmentAbsorber();
                    textFragment.ExtractionOptions.ScaleFactor = 0;
                    textFragment.ExtractionOptions.FormattingMode = Aspose.Pdf.Text.TextExtractionOptions.TextFormattingMode.MemorySaving;
                    page.Accept(textFragment);
                    foreach (object segment in textFragment.TextFragments)
                    {
                        foreach (Aspose.Pdf.Text.TextSegment line in (segment as Aspose.Pdf.Text.TextFragment).Segments)
                        {
                            // Segments that are only whitespace are skipped. Kept segments are
                            // appended untrimmed, one per line.
                            if (!string.IsNullOrEmpty(line.Text.Trim()))
                            {
                                sb.AppendLine(line.Text);
                            }
                        }
                    }
                    // The page's form fields are passed in tab order, together with the same
                    // builder that holds the page text.
                    ReadFormFields(page.FieldsInTabOrder, sb);
                    // Page resources are released as soon as the page is read. Only one page's
                    // data is held at a time.
                    page.FreeMemory();
                    page.Dispose();
                }
            }
            FileInformation.PlainText = sb.ConvertToString().Trim();
            // The paragraphs come from the trimmed PlainText, so both views hold the same words.
            _listOfParagraph.AddRange(_parsingRulesHelper.ParseByWordsOverlappingRule(FileInformation.PlainText));
        }
    }
}
