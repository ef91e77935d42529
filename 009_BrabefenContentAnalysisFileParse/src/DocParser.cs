/*
 * Extracts the text of a Word document through Aspose.Words. It turns that text into overlapping
 * word-window paragraphs for the shared FileInformation. ReadWordFile gathers each section body's
 * paragraph and table collections. GetPlainText then builds PlainText and the windowed paragraphs,
 * and tables go on to GetValueFromTables. ParseFile logs every failure instead of throwing. It
 * sets IsPasswordProtected when Aspose reports an incorrect password.
 */
using Aspose.Words;
using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Brabefen.ContentAnalysis.FileParserCommands
{
    public partial class DocParser : ParserBase
    {
        private readonly List<string> _listOfParagraph;
        private readonly ParsingRulesHelper _parsingRulesHelper;
        private readonly ITraceEventProvider _logger;

        public DocParser(int noOfWordsPerParagraph, int overLappingWordsInParagraph, ITraceEventProvider logger)
        {
            AsposeLicenseCache.SetLicense<License>();
            _listOfParagraph = new List<string>();
            _parsingRulesHelper = new ParsingRulesHelper(noOfWordsPerParagraph, overLappingWordsInParagraph);
            _logger = logger;
        }

        public DocParser(ITraceEventProvider logger) : this(50, 25, logger)
        {
        }

        /// <summary>
        /// ListOfParagraphs is assigned only when reading finishes. After any caught exception it
        /// is left as it was.
        /// </summary>
        public override void ParseFile(Stream fileStream)
        {
            try
            {
                ReadWordFile(fileStream);
                FileInformation.ListOfParagraphs = _listOfParagraph;
            }
            catch (IncorrectPasswordException ex)
            {
                _logger.TraceError(new Exception($"{FileParserErrorMsg}: {FileId}.", ex));
                IsPasswordProtected = true;
            }
            catch (UnsupportedFileFormatException ex)
            {
                _logger.TraceError(new Exception($"{FileParserErrorMsg}: {FileId}.", ex));
                IsPasswordProtected = true;
            }
            catch (Exception ex)
            {
                _logger.TraceError(new Exception($"{FileParserErrorMsg}: {FileId}.", ex));
            }
        }

        private void ReadWordFile(Stream fileStream)
        {
            // Aspose.Words opens the document here, so password and format exceptions surface from
            // this line into ParseFile.
            Document asposeDoc = new Document(fileStream);
            List<ParagraphCollection> paragraphList = new List<ParagraphCollection>();
            List<Aspose.Words.Tables.TableCollection> tablesList = new List<Aspose.Words.Tables.TableCollection>();
            foreach (Section section in asposeDoc.Sections)
            {
                Body body = section.Body;
                // Sections without a body are skipped, and so are empty collections. GetPlainText
                // and GetValueFromTables run only when at least one section had content.
                if (body == null) continue;
                if (body.Paragraphs.Count > 0)
                    paragraphList.Add(body.Paragraphs);
                if (body.Tables.Count > 0)
                    tablesList.Add(body.Tables);
            }
            if (paragraphList.Count > 0)
                GetPlainText(paragraphList);
            if (tablesList.Count > 0)
                GetValueFromTables(tablesList);
        }

        private void GetPlainText(List<ParagraphCollection> paragraphCollections)
        {
            StringBuilder sb = new StringBuilder();

            foreach (ParagraphCollection paragraphs in paragraphCollections)
            {
                foreach (Node paragraph in paragraphs)
                {
                    // Each paragraph is trimmed and followed by one space, so paragraphs stay
                    // separated in the joined text. A trailing space remains at the end.
                    sb.Append(paragraph.ToTxt().Trim() + " ");
                }
            }
            FileInformation.PlainText = sb.ConvertToString();
            // PlainText is only set when some body had paragraphs. The same joined text is split
            // into windows of _noOfWordsPerParagraph words each.
            _listOfParagraph.AddRange(_parsingRulesHelper.ParseByWordsOverlappingRule(sb.ConvertToString()));
        }
    }
}
