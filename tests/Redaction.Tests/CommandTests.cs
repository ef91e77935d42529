using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Redaction.Commands;
using Brabefen.Cloud.Redaction.Contracts;
using Brabefen.Cloud.Redaction.Unity;
using MimeKit;
using Xunit;

namespace Redaction.Tests
{
    public class CommandTests
    {
        private static readonly ComponentTraceEventProvider Logger = new ComponentTraceEventProvider("Redaction.Tests");

        private static RedactionCommandOptions Options(bool childFiles = false) => new RedactionCommandOptions(new[] { "secret" }, null, null, false, childFiles);

        private static byte[] Redact(string extension, byte[] input, RedactionCommandOptions options)
        {
            var command = CommandResolver.GetCommand(extension, options, Logger, CancellationToken.None);
            Assert.NotNull(command);
            var output = new MemoryStream();
            command.Redaction(new MemoryStream(input), output);
            return output.ToArray();
        }

        [Theory]
        [InlineData("txt")]
        [InlineData("docx")]
        [InlineData("xlsx")]
        [InlineData("pptx")]
        [InlineData("pdf")]
        public void Redaction_MasksWishlistWords_ForEachFormat(string extension)
        {
            var text = Documents.Read(extension, Redact(extension.ToUpperInvariant(), Documents.Make(extension, "The Secret plan"), Options()));

            Assert.DoesNotContain("secret", text, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("plan", text);
            Assert.Contains("*****", text);
        }

        [Fact]
        public void GetCommand_UnknownExtension_ReturnsNull()
        {
            Assert.Null(CommandResolver.GetCommand("exe", Options(), Logger, CancellationToken.None));
        }

        private class Probe : RedactionBase
        {
            public Probe(params string[] wishlist) : base(new RedactionCommandOptions(wishlist, null, null, false, false), CommandTests.Logger) { }
            public Regex Pattern => Regex;
            public override void Redaction(Stream inStream, Stream outStream) { }
        }

        [Fact]
        public void WishlistRegex_IsCaseInsensitive_WholeWord_Literal_WithOneSecondTimeout()
        {
            var regex = new Probe("secret", "a.b", " ").Pattern;

            Assert.Equal(TimeSpan.FromSeconds(1), regex.MatchTimeout);
            Assert.Equal("x ***** *****", regex.Replace("x SECRET Secret", "*****"));
            Assert.DoesNotMatch(regex, "secrets");
            Assert.Matches(regex, "a.b");
            Assert.DoesNotMatch(regex, "axb");
        }

        [Fact]
        public void Email_RedactsBodyAndAttachments_ThroughCommandResolver()
        {
            var mail = Documents.Mail("my secret", "plan.docx", Documents.Make("docx", "secret plan"));

            var message = MimeMessage.Load(new MemoryStream(Redact("eml", mail, Options(childFiles: true))));

            Assert.Equal("my *****", message.TextBody.Trim());
            var attachment = (MimePart)message.Attachments.Single();
            Assert.Equal("plan.docx", attachment.FileName);
            var content = new MemoryStream();
            attachment.Content.DecodeTo(content);
            var text = Documents.Read("docx", content.ToArray());
            Assert.DoesNotContain("secret", text);
            Assert.Contains("***** plan", text);
        }

        [Fact]
        public void Email_RedactsTheHtmlBody_OfAnHtmlMessage()
        {
            var body = new BodyBuilder { HtmlBody = "<html><body><p>my secret</p></body></html>" }.ToMessageBody();
            var mail = new MemoryStream();
            new MimeMessage(new[] { new MailboxAddress("a", "a@example.org") }, new[] { new MailboxAddress("b", "b@example.org") }, "Report", body).WriteTo(mail);

            var message = MimeMessage.Load(new MemoryStream(Redact("eml", mail.ToArray(), Options())));

            Assert.Contains("*****", message.HtmlBody);
            Assert.DoesNotContain("secret", message.HtmlBody + message.TextBody);
        }

        [Theory]
        [InlineData("txt")]
        [InlineData("xlsx")]
        public void Redaction_WithOnlyBlankWishlistEntries_LeavesTheTextAlone(string extension)
        {
            var options = new RedactionCommandOptions(new[] { "", " " }, null, null, false, false);

            var text = Documents.Read(extension, Redact(extension, Documents.Make(extension, "The plan"), options));

            Assert.Contains("The plan", text);
            Assert.DoesNotContain("*****", text);
        }
    }
}
