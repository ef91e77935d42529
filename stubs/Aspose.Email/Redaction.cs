// Stands in for the Aspose.Email types the redaction commands use: MailMessage.Load, Mapi.MapiMessage (body, HTML
// body, attachments) and MapiMessage.Save. A MIME (.eml) message is read and written through MimeKit; Outlook
// .msg files are neither read nor written by this stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Aspose.Email
{
    public enum MailMessageSaveType { EmlFormat, OutlookMessageFormat }

    public class SaveOptions
    {
        private SaveOptions(MailMessageSaveType type) { SaveType = type; }
        public MailMessageSaveType SaveType { get; }
        public static SaveOptions CreateSaveOptions(MailMessageSaveType type) => new SaveOptions(type);
    }

    public class MailMessage : IDisposable
    {
        private MailMessage(MimeMessage message) { Message = message; }
        internal MimeMessage Message { get; }
        public static MailMessage Load(Stream stream) => new MailMessage(MimeMessage.Load(stream));
        public void Dispose() { }
    }
}

namespace Aspose.Email.Mapi
{
    public enum OutlookMessageFormat { Ascii, Unicode }
    public enum BodyContentType { PlainText, Html, Rtf }

    public class MapiConversionOptions
    {
        public MapiConversionOptions(OutlookMessageFormat format) { Format = format; }
        public OutlookMessageFormat Format { get; }
        public bool PreserveSignature { get; set; }
    }

    public class MapiObjectData
    {
        internal MapiObjectData(byte[] data) { Data = data; }
        public byte[] Data { get; }
    }

    public class MapiAttachment
    {
        internal MapiAttachment(string longFileName, string mimeTag, byte[] binaryData, byte[] objectData)
        {
            LongFileName = longFileName;
            MimeTag = mimeTag;
            BinaryData = binaryData;
            ObjectData = objectData == null ? null : new MapiObjectData(objectData);
        }
        public string LongFileName { get; }
        public string Extension => string.IsNullOrEmpty(Path.GetExtension(LongFileName ?? string.Empty)) ? null : Path.GetExtension(LongFileName);
        public string MimeTag { get; }
        public byte[] BinaryData { get; }
        public MapiObjectData ObjectData { get; }
    }

    public class MapiAttachmentCollection : IEnumerable<MapiAttachment>
    {
        private readonly List<MapiAttachment> _items = new List<MapiAttachment>();
        internal MapiAttachmentCollection(IEnumerable<MapiAttachment> items) { _items.AddRange(items); }
        public void Add(string name, byte[] data) => _items.Add(new MapiAttachment(name, MimeTypes.GetMimeType(name), data, null));
        public bool Remove(MapiAttachment attachment) => _items.Remove(attachment);
        public IEnumerator<MapiAttachment> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MapiMessage : IDisposable
    {
        private readonly MimeMessage _message;

        private MapiMessage(MimeMessage message)
        {
            _message = message;
            BodyHtml = message.HtmlBody;
            Body = message.TextBody;
            BodyType = BodyHtml != null ? BodyContentType.Html : BodyContentType.PlainText;
            Attachments = new MapiAttachmentCollection(message.Attachments.Select(ToAttachment));
        }

        private static MapiAttachment ToAttachment(MimeEntity entity)
        {
            var content = new MemoryStream();
            if (entity is MessagePart part)
            {
                part.Message.WriteTo(content);
                return new MapiAttachment(part.ContentDisposition?.FileName ?? part.Message.Subject, part.ContentType.MimeType, null, content.ToArray());
            }
            ((MimePart)entity).Content.DecodeTo(content);
            return new MapiAttachment(((MimePart)entity).FileName, entity.ContentType.MimeType, content.ToArray(), null);
        }

        public static MapiMessage FromMailMessage(MailMessage message, MapiConversionOptions options) => new MapiMessage(message.Message);

        public BodyContentType BodyType { get; private set; }
        public string BodyHtml { get; private set; }
        /// <summary>The plain-text body.</summary>
        public string Body { get; set; }
        public MapiAttachmentCollection Attachments { get; }

        /// <summary>Sets the body in the given format (empty content throws, as in the library); an HTML body replaces the
        /// plain-text one, which this stand-in does not derive from it.</summary>
        public void SetBodyContent(string content, BodyContentType contentType)
        {
            if (string.IsNullOrEmpty(content)) throw new ArgumentNullException(nameof(content));
            if (contentType == BodyContentType.Rtf) throw new NotSupportedException("This stand-in sets no RTF body.");
            BodyType = contentType;
            BodyHtml = contentType == BodyContentType.Html ? content : null;
            Body = contentType == BodyContentType.Html ? null : content;
        }

        /// <summary>Writes the message with its (set) bodies and attachments: the HTML body, and Body as the plain-text body.</summary>
        public void Save(Stream stream, SaveOptions options)
        {
            if (options.SaveType != MailMessageSaveType.EmlFormat) throw new NotSupportedException("This stand-in writes no Outlook .msg files.");
            var builder = new BodyBuilder();
            builder.HtmlBody = BodyHtml;
            builder.TextBody = Body;
            foreach (var attachment in Attachments)
            {
                if (attachment.BinaryData == null && attachment.ObjectData != null)
                    builder.Attachments.Add(new MessagePart { Message = MimeMessage.Load(new MemoryStream(attachment.ObjectData.Data)) });
                else
                    builder.Attachments.Add(attachment.LongFileName, attachment.BinaryData, ContentType.Parse(attachment.MimeTag));
            }
            _message.Body = builder.ToMessageBody();
            _message.WriteTo(stream);
        }

        public void Dispose() { }
    }
}
