/*
 * Redacts presentations by visiting the shapes on normal slides, master slides and each master's
 * layout slides. Wish-list matches are replaced in every text portion of tables and auto-shapes,
 * and group shapes are searched recursively. Metadata is redacted afterwards when authorship
 * cleaning is enabled, and the presentation is saved in the format derived from the file type.
 * Password errors are mapped to the contract's exception; other failures, including rethrown regex
 * timeouts, propagate.
 */
using Aspose.Slides;
using Aspose.Slides.Export;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Redaction.Contracts;
using System;
using System.IO;
using RedactionContract = Brabefen.Cloud.Redaction.Contracts;

namespace Brabefen.Cloud.Redaction.Commands
{
    public sealed class Ppt : RedactionBase
    {
        public Ppt(string fileType, RedactionContract.RedactionCommandOptions redactionCommandOptions, ITraceEventProvider logger) : base(redactionCommandOptions, logger)
        {
            AsposeLicenseCache.SetLicense<License>();
            // GetFileType maps ppt and pps to pptx and ppsx, so those inputs are saved in the
            // newer formats.
            _format = _format.GetFileType(fileType);
        }

        public override void Redaction(Stream inStream, Stream outStream)
        {
            Guard.ArgumentNotNull(inStream, nameof(inStream));
            Guard.ArgumentNotNull(outStream, nameof(outStream));

            try
            {
                using (Presentation presentation = new Presentation(inStream))
                {
                    RedactNormalSlidesContent(presentation);
                    // Masters and layouts are redacted too, since their text can appear on every
                    // slide that uses them.
                    RedactMasterSlidesContent(presentation);
                    
                    if (RedactionOptions.CanCleanAuthorship)
                        RedactMetadata(presentation);

                    presentation.Save(outStream, _format);
                }
            }
            catch(Exception exception)
            {
                if (exception is InvalidPasswordException)
                    throw new PasswordProtectedException();

                throw;
            }
        }

        /// <summary>
        /// Only the shapes placed directly on each slide are visited here; notes pages are not
        /// touched.
        /// </summary>
        private void RedactNormalSlidesContent(Presentation presentaion)
        {
            foreach (ISlide slide in presentaion.Slides)
            {
                foreach (IShape shape in slide.Shapes)
                {
                    ReplaceText(shape);
                }
            }
        }

        private void RedactMasterSlidesContent(Presentation presentaion)
        {
            foreach (IMasterSlide masterSlide in presentaion.Masters)
            {
                foreach (IShape shape in masterSlide.Shapes)
                {
                    ReplaceText(shape);
                }

                foreach (ILayoutSlide slideLayout in masterSlide.LayoutSlides)
                {
                    foreach (IShape shape in slideLayout.Shapes)
                    {
                        ReplaceText(shape);
                    }
                }
            }
        }

        private void ReplaceText(IShape shape)
        {
            // Shapes that are not tables, auto-shapes or groups, such as pictures, fail all three
            // tests and are skipped.
            if (shape is ITable)
            {
                ReplaceTableData((Table)shape);
            }
            else if (shape is IAutoShape)
            {
                ReplaceTextFromSlide(shape);
            }
            else if (shape is IGroupShape)
            {
                // The recursion handles nested groups to any depth.
                foreach (IShape groupShape in (shape as GroupShape).Shapes)
                {
                    ReplaceText(groupShape);
                }
            }
        }

        private void ReplaceTableData(Table table)
        {
            if (table.Rows.Count > 0)
            {
                foreach (IRow row in table.Rows)
                {
                    foreach (ICell cell in row)
                    {
                        if (cell.TextFrame != null)
                        {
                            ReplaceContent(cell.TextFrame.Paragraphs);
                        }
                    }
                }
            }
        }

        private void ReplaceTextFromSlide(IShape shape)
        {
            IAutoShape autoShape = shape as IAutoShape;
            if (autoShape.TextFrame != null)
            {
                ReplaceContent(autoShape.TextFrame?.Paragraphs);
            }
        }

        /// <summary>
        /// Each portion is rewritten in place through the base Regex, so a timeout in any portion
        /// aborts the whole presentation.
        /// </summary>
        private void ReplaceContent(IParagraphCollection paragraphs)
        {
            foreach (IParagraph text in paragraphs)
            {
                foreach (IPortion item in text.Portions)
                {
                    // Replacement works portion by portion, so a phrase split across differently
                    // formatted runs is not matched, and each replaced portion keeps its own
                    // formatting.
                    item.Text = RedactContent<Ppt>(item.Text, Regex, RedactionOptions.ReplacementText);
                }
            }
        }

        private void RedactMetadata(Presentation presentation)
        {
            // Only these five properties are redacted; a null or whitespace value is returned
            // unchanged by RedactContent.
            presentation.DocumentProperties.Title = RedactContent<Ppt>(presentation.DocumentProperties.Title, Regex, RedactionOptions.ReplacementText);
            presentation.DocumentProperties.Author = RedactContent<Ppt>(presentation.DocumentProperties.Author, Regex, RedactionOptions.ReplacementText);
            presentation.DocumentProperties.LastSavedBy = RedactContent<Ppt>(presentation.DocumentProperties.LastSavedBy, Regex, RedactionOptions.ReplacementText);
            presentation.DocumentProperties.Subject = RedactContent<Ppt>(presentation.DocumentProperties.Subject, Regex, RedactionOptions.ReplacementText);
            presentation.DocumentProperties.Comments = RedactContent<Ppt>(presentation.DocumentProperties.Comments, Regex, RedactionOptions.ReplacementText);
        }

        private readonly SaveFormat _format;
    }
}
