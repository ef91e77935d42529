// Stands in for Aspose.Email's Mail.MailMessage (attachments, linked resources) and Outlook.MapiMessage (the
// message body): a MIME message is read through MimeKit; Outlook .msg files are not read by this stand-in.
// The licence call only records the licence name (this stand-in is no Aspose product).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Aspose.Email
{
    public class License
    {
        public string Name { get; private set; }
        public void SetLicense(string licenseName) { Name = licenseName; }
    }
}

namespace Aspose.Email.Mail
{
    public class ContentType
    {
        public ContentType(string mediaType) { MediaType = mediaType; }
        public string MediaType { get; }
    }

    public class Attachment
    {
        internal Attachment(string name, string mediaType, byte[] content)
        {
            Name = name;
            ContentType = new ContentType(mediaType);
            ContentStream = new MemoryStream(content);
        }
        public string Name { get; }
        public ContentType ContentType { get; }
        public Stream ContentStream { get; }
    }

    public class LinkedResource
    {
        internal LinkedResource(string contentId) { ContentId = contentId; }
        public string ContentId { get; }
    }

    public class LinkedResourceCollection : IEnumerable<LinkedResource>
    {
        private readonly List<LinkedResource> _items;
        internal LinkedResourceCollection(List<LinkedResource> items) { _items = items; }
        public IEnumerator<LinkedResource> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MailMessage : IDisposable
    {
        private MailMessage(MimeMessage message)
        {
            Body = message.TextBody ?? message.HtmlBody;
            Attachments = message.Attachments.Select(ToAttachment).ToList();
            LinkedResources = new LinkedResourceCollection(message.BodyParts
                .Where(p => !p.IsAttachment && !string.IsNullOrEmpty(p.ContentId))
                .Select(p => new LinkedResource(p.ContentId)).ToList());
        }

        private static Attachment ToAttachment(MimeEntity entity)
        {
            var content = new MemoryStream();
            if (entity is MessagePart part) part.Message.WriteTo(content);
            else ((MimePart)entity).Content.DecodeTo(content);
            var name = entity.ContentDisposition?.FileName ?? entity.ContentType.Name ?? (entity as MessagePart)?.Message.Subject;
            return new Attachment(name, entity.ContentType.MimeType, content.ToArray());
        }

        public static MailMessage Load(Stream stream) => new MailMessage(MimeMessage.Load(stream));

        public string Body { get; }
        public List<Attachment> Attachments { get; }
        public LinkedResourceCollection LinkedResources { get; }

        public void Dispose() { }
    }
}

namespace Aspose.Email.Outlook
{
    public enum OutlookMessageFormat { Ascii, Unicode }

    public class MapiConversionOptions
    {
        public MapiConversionOptions(OutlookMessageFormat format) { Format = format; }
        public OutlookMessageFormat Format { get; }
        public bool PreserveSignature { get; set; }
    }

    public class MapiMessage : IDisposable
    {
        private MapiMessage(string body) { Body = body; }

        public static MapiMessage FromMailMessage(Mail.MailMessage message, MapiConversionOptions options) => new MapiMessage(message.Body ?? string.Empty);

        public string Body { get; }

        public void Dispose() { }
    }
}
