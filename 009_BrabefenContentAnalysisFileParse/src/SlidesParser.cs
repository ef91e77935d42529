/*
 * Extracts the text of a PowerPoint presentation through Aspose.Slides. Each slide's shapes are
 * walked, and their text is gathered into one paragraph per slide. Tables, auto shapes with text
 * frames, and group shapes (taken recursively) are handled, and other shapes add nothing.
 * PlainText grows slide by slide. Unlike the other parsers, the paragraph list holds whole slides,
 * not word windows. ParseFile logs every failure and flags IsPasswordProtected on an invalid
 * password.
 */
using Aspose.Slides;
using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Brabefen.ContentAnalysis.FileParserCommands
{
    public partial class SlidesParser : ParserBase
    {
        private readonly ITraceEventProvider _logger;
        private readonly List<string> listOfParagraph = new List<string>();

        public SlidesParser(ITraceEventProvider logger)
        {
            AsposeLicenseCache.SetLicense<License>();
            _logger = logger;
        }

        public override void ParseFile(Stream fileStream)
        {
            try
            {
                ReadPowerPointFile(fileStream);
                // The list is assigned only after every slide has been read. A failure part way
                // leaves ListOfParagraphs unchanged.
                FileInformation.ListOfParagraphs = listOfParagraph;
            }
            catch (InvalidPasswordException ex)
            {
                _logger.TraceError(new Exception($"{FileParserErrorMsg}: {FileId}.", ex));
                IsPasswordProtected = true;
            }
            catch (PptxUnsupportedFormatException ex)
            {
                _logger.TraceError(new Exception($"{FileParserErrorMsg}: {FileId}.", ex));
                IsPasswordProtected = true;
            }
            catch (Exception ex)
            {
                _logger.TraceError(new Exception($"{FileParserErrorMsg}: {FileId}.", ex));
            }
        }

        private void ReadPowerPointFile(Stream fileStream)
        {
            using (Presentation presentation = new Presentation(fileStream))
            {
                if (presentation == null)
                {
                    _logger.TraceError(new Exception("Presentation object is NULL for ppt/pptx/pps/ppsx."));
                    return;
                }
                if (presentation.Slides == null)
                {
                    _logger.TraceError(new Exception("Slide object is NULL for ppt/pptx/pps/ppsx."));
                    return;
                }
                foreach (var slideBase in presentation.Slides)
                {
                    // Each entry is cast to the concrete Slide type to get at its shape
                    // collection.
                    Slide slide = (Slide)slideBase;
                    GetShapeCollection(slide.Shapes);
                }
            }
        }

        /// <summary>
        /// Gathers all text on one slide. The text is appended to PlainText followed by a single
        /// space. It is added as a list entry only when it is not empty. A slide with no text still
        /// adds that space to PlainText.
        /// </summary>
        private void GetShapeCollection(IShapeCollection shapeCollection)
        {
            StringBuilder sb = new StringBuilder();
            foreach (IShape shape in shapeCollection)
            {
                sb.Append(GetTextFromShape(shape));
            }
            string fileText = sb.ConvertToString().Trim();
            FileInformation.PlainText = FileInformation.PlainText + fileText + " ";
            if (fileText.Length > 0)
                listOfParagraph.Add(fileText);
            sb.Clear();
        }

        /// <summary>
        /// Shapes are checked as table first, then auto shape, then group. A table therefore never
        /// falls into the text-frame branch. An auto shape without a text frame contributes
        /// nothing.
        /// </summary>
        private StringBuilder GetTextFromShape(IShape shape)
        {
            StringBuilder sb = new StringBuilder();
            if (shape is ITable)
            {
                sb.Append(GetTableData((Table)shape));
            }
            else if (shape is IAutoShape)
            {
                var textFrame = ((AutoShape)shape).TextFrame;
                if (textFrame != null)
                {
                    sb.Append(GetTextFromSlide(textFrame.Paragraphs));
                }
            }
            else if (shape is IGroupShape)
            {
                foreach (IShape innerShape in ((GroupShape)shape).Shapes)
                {
                    // Group shapes are walked recursively, so text in nested groups is included in
                    // the order the shapes appear.
                    sb.Append(GetTextFromShape(innerShape));
                }
            }
            return sb;
        }

        /// <summary>
        /// Each paragraph that is not blank is trimmed and written on its own line. Runs of
        /// whitespace inside it are collapsed to one space, so "a\t  b" becomes "a b".
        /// </summary>
        private StringBuilder GetTextFromSlide(IParagraphCollection paragraphCollection)
        {
            var sb = new StringBuilder();
            foreach (IParagraph paragraph in paragraphCollection)
            {
                string paraText = ((Paragraph)paragraph).Text.Trim();
                if (!string.IsNullOrWhiteSpace(paraText))
                {
                    string fileText = Regex.Replace(paraText, @"\s+", " ");
                    sb.AppendLine(fileText);
                }
            }
            return sb;
        }
    }
}
