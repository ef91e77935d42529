using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Brabefen.Cloud.Core.Server.Configuration;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.ContentAnalysis.FileParser.Unity;
using Ionic.Zip;
using Xunit;

namespace ContentAnalysis.Tests
{
    public class FileParserTests
    {
        static readonly ComponentTraceEventProvider Log = new ComponentTraceEventProvider("tests");

        static FileSystemStorage Storage() => new FileSystemStorage("parse-" + Guid.NewGuid().ToString("N"), new LocalConfigurationManager(), Log);

        static string[] Parse(string ext, Stream stream)
        {
            var parser = CommandManager.GetFileParser(ext, Log, Storage());
            parser.ParseFile(stream);
            return parser.FileInformation.ListOfParagraphs.ToArray();
        }

        [Fact]
        public void ParserComesFromUnityConfigByExtension()
        {
            Assert.Equal("TxtParser", CommandManager.GetFileParser("TXT", Log, Storage()).GetType().Name);
            Assert.Equal("DocParser", CommandManager.GetFileParser("docx", Log, Storage()).GetType().Name);
            Assert.Equal("ExcelParser", CommandManager.GetFileParser("xlsx", Log, Storage()).GetType().Name);
            Assert.Equal("SlidesParser", CommandManager.GetFileParser("pptx", Log, Storage()).GetType().Name);
            Assert.Equal("PdfParser", CommandManager.GetFileParser("pdf", Log, Storage()).GetType().Name);
            Assert.Equal("EmailParser", CommandManager.GetFileParser("eml", Log, Storage()).GetType().Name);
            Assert.Equal("ZipParser", CommandManager.GetFileParser("zip", Log, Storage()).GetType().Name);
            Assert.Null(CommandManager.GetFileParser("exe", Log, Storage()));
        }

        [Fact]
        public void TextIsCutInto50WordParagraphsOverlappingBy25()
        {
            var paragraphs = Parse("txt", new MemoryStream(Encoding.UTF8.GetBytes(Documents.Words(0, 60) + "\r\n" + Documents.Words(60, 40))));
            Assert.Equal(Documents.Words(0, 50), paragraphs[0]);
            Assert.Equal(Documents.Words(25, 50), paragraphs[1]);
            Assert.Equal(Documents.Words(50, 50), paragraphs[2]);
        }

        [Fact]
        public void OfficePdfAndMailTextComesOut()
        {
            Assert.Equal(new[] { "intro text here", "name Ann phone 5550100" }, Parse("docx", Documents.Docx("intro text here", "name Ann", "phone 5550100")));
            Assert.Equal(new[] { "Name - Ann" + Environment.NewLine + "Phone - 5550100" },
                Parse("xlsx", Documents.Xlsx(new[] { new[] { "Name", "Phone" }, new[] { "Ann", "5550100" } })));
            Assert.Equal(new[] { "slide words" + Environment.NewLine + "cell words" }, Parse("pptx", Documents.Pptx("slide words", "cell words")));
            Assert.Equal(new[] { "pdf line of words" }, Parse("pdf", Documents.Pdf("pdf line of words")));
            Assert.Equal(new[] { "mail body words" }, Parse("eml", Documents.Eml("mail body words", "a.txt", "x")));
        }

        [Fact]
        public void ZipAndMailSubFilesAreStoredBesideTheFile()
        {
            var storage = Storage();
            var zip = new MemoryStream();
            using (var archive = new ZipFile())
            {
                archive.AddEntry("dir/inner.txt", "inner words");
                archive.Save(zip);
            }
            zip.Position = 0;
            var subFiles = CommandManager.GetFileParser("zip", Log, storage).GetSubFileCollection(zip, "in/archive.zip");
            var sub = Assert.Single(subFiles);
            Assert.Equal("inner.txt", sub.Item1);
            using (var reader = new StreamReader(storage.GetFileAsync(sub.Item2, CancellationToken.None).Result.OpenReadAsync(CancellationToken.None).Result))
                Assert.Equal("inner words", reader.ReadToEnd());

            var attachment = Assert.Single(CommandManager.GetFileParser("eml", Log, storage).GetSubFileCollection(Documents.Eml("b", "note.txt", "note words"), "in/mail.eml"));
            Assert.Equal("note.txt", attachment.Item1);
        }

        [Fact]
        public void ASpreadsheetThatIsNoWorkbookIsNotCalledPasswordProtected()
        {
            var parser = CommandManager.GetFileParser("xlsx", Log, Storage());
            parser.ParseFile(new MemoryStream(Encoding.ASCII.GetBytes("this is not a workbook")));
            Assert.False(parser.IsPasswordProtected);
        }

        [Fact]
        public void AnArchiveThatCannotBeReadIsAnErrorNotAnEmptyList()
        {
            var parser = CommandManager.GetFileParser("zip", Log, Storage());
            Assert.ThrowsAny<ZipException>(() => parser.GetSubFileCollection(new MemoryStream(Encoding.ASCII.GetBytes("this is not an archive")), "in/archive.zip"));
        }
    }
}
