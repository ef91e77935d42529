using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using MimeKit;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Redaction.Tests
{
    /// <summary>Makes small documents of each format holding a text, and reads the text of a redacted one back.</summary>
    internal static class Documents
    {
        public static byte[] Make(string extension, string text)
        {
            var stream = new MemoryStream();
            switch (extension)
            {
                case "txt":
                    return Encoding.UTF8.GetBytes(text);
                case "docx":
                    using (var doc = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text(text)))));
                    break;
                case "xlsx":
                    using (var doc = SpreadsheetDocument.Create(stream, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
                    {
                        var book = doc.AddWorkbookPart();
                        book.Workbook = new S.Workbook(new S.Sheets());
                        var sheet = book.AddNewPart<WorksheetPart>();
                        sheet.Worksheet = new S.Worksheet(new S.SheetData(new S.Row(new S.Cell { CellReference = "A1", DataType = S.CellValues.SharedString, CellValue = new S.CellValue("0") })));
                        book.AddNewPart<SharedStringTablePart>().SharedStringTable = new S.SharedStringTable(new S.SharedStringItem(new S.Text(text)));
                        book.Workbook.Sheets.AppendChild(new S.Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = "Sheet1" });
                    }
                    break;
                case "pptx":
                    using (var doc = PresentationDocument.Create(stream, DocumentFormat.OpenXml.PresentationDocumentType.Presentation))
                    {
                        var part = doc.AddPresentationPart();
                        var slide = part.AddNewPart<SlidePart>();
                        slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(new P.Shape(new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text(text))))))));
                        part.Presentation = new P.Presentation(new P.SlideIdList(new P.SlideId { Id = 256, RelationshipId = part.GetIdOfPart(slide) }));
                    }
                    break;
                case "pdf":
                    var builder = new PdfDocumentBuilder();
                    builder.AddPage(595, 842).AddText(text, 12, new PdfPoint(50, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
                    return builder.Build();
            }
            return stream.ToArray();
        }

        public static string Read(string extension, byte[] data)
        {
            switch (extension)
            {
                case "txt":
                case "eml":
                    return Encoding.UTF8.GetString(data);
                case "pdf":
                    using (var pdf = PdfDocument.Open(data))
                        return string.Join(" ", pdf.GetPages().Select(p => p.Text));
                default:
                    using (var zip = new ZipArchive(new MemoryStream(data)))
                        return string.Concat(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
            }
        }

        public static byte[] Mail(string body, string attachmentName, byte[] attachment)
        {
            var builder = new BodyBuilder { TextBody = body };
            builder.Attachments.Add(attachmentName, attachment);
            var message = new MimeMessage(new[] { new MailboxAddress("a", "a@example.org") }, new[] { new MailboxAddress("b", "b@example.org") }, "Report", builder.ToMessageBody());
            var stream = new MemoryStream();
            message.WriteTo(stream);
            return stream.ToArray();
        }
    }
}
