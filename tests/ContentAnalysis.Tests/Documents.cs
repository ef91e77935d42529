using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ContentAnalysis.Tests
{
    /// <summary>Small documents of each format made in code.</summary>
    static class Documents
    {
        public static string Words(int from, int count) => string.Join(" ", Enumerable.Range(from, count).Select(i => "w" + i));

        public static MemoryStream Docx(string paragraph, params string[] cells)
        {
            var ms = new MemoryStream();
            using (var doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
            {
                doc.AddMainDocumentPart().Document = new W.Document(new W.Body(
                    new W.Paragraph(new W.Run(new W.Text(paragraph))),
                    new W.Table(new W.TableRow(cells.Select(c => new W.TableCell(new W.Paragraph(new W.Run(new W.Text(c)))))))));
            }
            ms.Position = 0;
            return ms;
        }

        public static MemoryStream Xlsx(string[][] rows)
        {
            var ms = new MemoryStream();
            using (var doc = SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook))
            {
                var wb = doc.AddWorkbookPart();
                wb.Workbook = new S.Workbook();
                var ws = wb.AddNewPart<WorksheetPart>();
                ws.Worksheet = new S.Worksheet(new S.SheetData(rows.Select((r, i) => new S.Row(r.Select((v, j) => new S.Cell
                {
                    CellReference = (char)('A' + j) + (i + 1).ToString(),
                    DataType = S.CellValues.InlineString,
                    InlineString = new S.InlineString(new S.Text(v))
                })) { RowIndex = (uint)(i + 1) })));
                wb.Workbook.AppendChild(new S.Sheets(new S.Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "One" }));
            }
            ms.Position = 0;
            return ms;
        }

        public static MemoryStream Pptx(string text, string cell)
        {
            var ms = new MemoryStream();
            using (var doc = PresentationDocument.Create(ms, PresentationDocumentType.Presentation))
            {
                var pres = doc.AddPresentationPart();
                pres.Presentation = new P.Presentation();
                var slide = pres.AddNewPart<SlidePart>();
                var table = new A.Table(new A.TableRow(new A.TableCell(new A.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text(cell)))))));
                slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(
                    new P.Shape(new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text(text))))),
                    new P.GraphicFrame(new A.Graphic(new A.GraphicData(table))))));
                pres.Presentation.SlideIdList = new P.SlideIdList(new P.SlideId { Id = 256, RelationshipId = pres.GetIdOfPart(slide) });
            }
            ms.Position = 0;
            return ms;
        }

        public static MemoryStream Pdf(string line)
        {
            var builder = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
            var font = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
            builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText(line, 10, new UglyToad.PdfPig.Core.PdfPoint(20, 700), font);
            return new MemoryStream(builder.Build());
        }

        public static MemoryStream Eml(string body, string attachmentName, string attachmentText)
        {
            var bb = new MimeKit.BodyBuilder { TextBody = body };
            bb.Attachments.Add(attachmentName, System.Text.Encoding.UTF8.GetBytes(attachmentText));
            var message = new MimeKit.MimeMessage { Subject = "report", Body = bb.ToMessageBody() };
            var ms = new MemoryStream();
            message.WriteTo(ms);
            ms.Position = 0;
            return ms;
        }
    }
}
