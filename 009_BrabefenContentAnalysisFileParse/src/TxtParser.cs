/*
 * Reads a plain-text file line by line. Each line's bytes, in the default encoding, are added to
 * FileInformation.ListOfBytes with a newline between lines, and the lines are cut into overlapping
 * word-window paragraphs. ParseFile logs any error instead of throwing it.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Brabefen.ContentAnalysis.FileParserCommands
{
    public class TxtParser : ParserBase
    {
        private readonly List<string> _listOfParagraph;
        private readonly ParsingRulesHelper _parsingRulesHelper;
        private readonly ITraceEventProvider _logger;
        public TxtParser(int noOfWordsPerParagraph, int overLappingWordsInParagraph, ITraceEventProvider logger)
        {
            _listOfParagraph = new List<string>();
            _parsingRulesHelper = new ParsingRulesHelper(noOfWordsPerParagraph, overLappingWordsInParagraph);
            _logger = logger;
        }
        public TxtParser(ITraceEventProvider logger) : this(50, 25, logger)
        {
        }
        public override void ParseFile(Stream fileStream)
        {
            try
            {
                ReadTextFile(fileStream);
                FileInformation.ListOfParagraphs = _listOfParagraph;
            }
            catch (Exception ex)
            {
                _logger.TraceError(new Exception($"{FileParserErrorMsg}: {FileId}.", ex));
            }
        }

        private void ReadTextFile(Stream fileStream)
        {
            // Uses the default encoding unless a byte order mark selects another one, with a
            // 128-character buffer.
            using (var streamReader = new StreamReader(fileStream, Encoding.Default, true, 128))
            {
                var fileText = new List<string>();
                var text = streamReader.ReadLine();
                // An empty file adds no bytes and no paragraphs.
                if (text != null)
                {
                    fileText.Add(text);
                    FileInformation.ListOfBytes.AddRange(Encoding.Default.GetBytes(text));
                    while ((text = streamReader.ReadLine()) != null)
                    {
                        fileText.Add(text);
                        // A newline is written before every line after the first, so no newline
                        // follows the last line. For the lines "ab" and "c", the bytes are those
                        // of "ab", then NewLine, then "c".
                        FileInformation.ListOfBytes.AddRange(Encoding.Default.GetBytes(Environment.NewLine + text));
                    }
                    _listOfParagraph.AddRange(_parsingRulesHelper.ParseByWordsOverlappingRule(fileText));
                }
            }
        }
    }
}
