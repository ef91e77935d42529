/*
 * Builds an Email from a template pair read through a file storage provider: a JSON envelope that
 * supplies the subject and attachment file names, and an HTML body. ComposeEmail looks up both
 * files under templates\{language}\{name}\, falling back to the "en" folder. It substitutes
 * placeholder values into subject and body, copies the recipients and attachments, and fills in a
 * default sender. The recipient lists reject empty and duplicate addresses. Attachments added
 * directly are shared with the composed Email, while envelope attachments are read into new memory
 * streams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Core.Server.Interfaces;
using System.Web;
using System.IO;

namespace Brabefen.Cloud.Core.Server.Models
{
    public class EmailWithTemplate : IEmail
    {
        /// <summary>
        /// Used by ComposeEmail when no sender was given or the sender is empty.
        /// </summary>
        private const string DEFAULT_FROM_ADDRESS = "noreply@sender.example";
        /// <summary>
        /// Root folder for all template lookups, relative to the file storage provider.
        /// </summary>
        private const string DEFAULT_EMAIL_TEMPLATE_FOLDER = "templates";
        private string _from;
        private List<string> _to;
        private List<IEmailAttachment> _attachments;
        private string _templateName;
        private Dictionary<string, string> _subjectPlaceholders;
        private Dictionary<string, string> _contentPlaceholders;
        private string _language;
        private IFileStorageProvider _fileStorageProvider;
        private List<string> _cc;
        private List<string> _bcc;



        /// <summary>
        /// A read-only view over the live list, so later adds show through it.
        /// </summary>
        public IReadOnlyList<string> To
        {
            get
            {
                return _to.AsReadOnly();
            }
        }
        public IReadOnlyList<string> Cc
        {
            get
            {
                return _cc.AsReadOnly();
            }
        }
        public IReadOnlyList<string> Bcc
        {
            get
            {
                return _bcc.AsReadOnly();
            }
        }

        public string From
        {
            get
            {
                return _from;
            }

            set
            {
                _from = value;
            }
        }

        public string Subject { get; set; }

        public string Body { get; set; }

        public bool IsBodyHtml { get; set; }

        public IReadOnlyList<IEmailAttachment> Attachments
        {
            get
            {
                // Yields an empty list instead of null when no list exists.
                if (_attachments == null)
                {
                    return new List<IEmailAttachment>().AsReadOnly();
                }
                return _attachments.AsReadOnly();
            }
        }
        public string TemplateName
        {
            get
            {
                return _templateName;
            }

            set
            {
                _templateName = value;
            }
        }

        public Dictionary<string, string> SubjectPlaceholders
        {
            get
            {
                return _subjectPlaceholders;
            }

            set
            {
                _subjectPlaceholders = value;
            }
        }

        public Dictionary<string, string> ContentPlaceholders
        {
            get
            {
                return _contentPlaceholders;
            }

            set
            {
                _contentPlaceholders = value;
            }
        }

        public string Language
        {
            get
            {
                return _language;
            }

            set
            {
                _language = value;
            }
        }

        /// <summary>
        /// fromAddress defaults to empty, which ComposeEmail replaces with the default sender. Null
        /// placeholder dictionaries are allowed; their replacement step is skipped.
        /// </summary>
        public EmailWithTemplate(IFileStorageProvider fileStorageProvider, string templateName, Dictionary<string, string> subjectPlaceholders, Dictionary<string, string> contentPlaceholders, string language, string fromAddress = "")
        {
            _fileStorageProvider = fileStorageProvider;
            _templateName = templateName;
            _subjectPlaceholders = subjectPlaceholders;
            _contentPlaceholders = contentPlaceholders;
            _language = language;
            _from = fromAddress;
            _to = new List<string>();
            _cc = new List<string>();
            _bcc = new List<string>();
            _attachments = new List<IEmailAttachment>();
        }

        public IEmail ComposeEmail()
        {
            IEmail ret = new Email();
            // Each path falls back to "en" on its own. A language can therefore get its own
            // envelope combined with the English body, or the reverse.
            string envelopeFilePath = GetEnvelopeFilePath(_templateName, _language, _fileStorageProvider);
            string htmlTemplateFilePath = GetHtmlTemplateFilePath(_templateName, _language, _fileStorageProvider);
            // A missing envelope file gives an empty string, which Json.NET deserializes to null.
            // The ?? then supplies an Envelope with default fields.
            Envelope envelopeObj = Newtonsoft.Json.JsonConvert.DeserializeObject<Envelope>(GetTemplateContent(envelopeFilePath, _fileStorageProvider)) ?? new Envelope();
            
            string body = GetTemplateContent(htmlTemplateFilePath, _fileStorageProvider);
            // A missing HTML file gives an empty body; the placeholder pass still runs on it
            // harmlessly.
            body = ReplacePlaceHolders(_contentPlaceholders, body);
            // If the envelope has no subject, the null passes through ReplacePlaceHolders
            // unchanged.
            envelopeObj.Subject = ReplacePlaceHolders(_subjectPlaceholders, envelopeObj.Subject);
            
            ret.Subject = envelopeObj.Subject;
            ret.Body = body;
            ret.IsBodyHtml = true;

            if (_to != null)
            {
                foreach (string to in _to)
                {
                    ret.AddToAddress(to);
                }
            }

            if (_cc != null)
            {
                foreach (string cc in _cc)
                {
                    ret.AddCcAddress(cc);
                }
            }

            if (_bcc != null)
            {
                foreach (string bcc in _bcc)
                {
                    ret.AddBccAddress(bcc);
                }
            }

            ret.From = String.IsNullOrEmpty(_from) ? DEFAULT_FROM_ADDRESS : _from;
            
            if (envelopeObj.Attachments != null && envelopeObj.Attachments.Any())
            {
                foreach (string attachment in envelopeObj.Attachments)
                {
                    // Envelope attachment names are relative to the envelope's folder. For
                    // example, "invoice.pdf" beside templates\de\Invoice\Invoice.envelope resolves
                    // to templates\de\Invoice\invoice.pdf.
                    string attachmentFilePath = Path.Combine(Path.GetDirectoryName(envelopeFilePath), attachment);
                    // The file is copied into memory so the attachment's content outlives the
                    // using block that closes the file stream.
                    using (FileStream stream = _fileStorageProvider.GetFile(attachmentFilePath).OpenRead() as FileStream)
                    {
                        MemoryStream ms = new MemoryStream();
                        // SetLength sizes the backing buffer so the file can be read straight into
                        // it. Position stays at 0, so the content can be read from the start.
                        ms.SetLength(stream.Length);
                        stream.Read(ms.GetBuffer(), 0, (int)stream.Length);

                        EmailAttachment emailAttachment = new EmailAttachment();
                        emailAttachment.FileName = Path.GetFileName(attachment);
                        emailAttachment.Stream = ms;
                        // The MIME type comes from the file extension, e.g. a .pdf name maps to
                        // application/pdf.
                        emailAttachment.ContentType = MimeMapping.GetMimeMapping(emailAttachment.FileName);
                        ret.AddAttachment(emailAttachment);
                    }
                }
            }

            if (_attachments != null)
            {
                // The same instances are added, not copies. The Email and this object therefore
                // hold the same attachment objects.
                foreach (var attachment in _attachments)
                {
                    ret.AddAttachment(attachment);
                }
            }
      
            return ret;
        }

        public bool AddToAddress(string toAddress)
        {
            bool ret = true;
            // A null, empty or already-present address returns false. Contains compares strings
            // ordinally, so "A@x" and "a@x" count as different addresses.
            if (string.IsNullOrEmpty(toAddress) || _to.Contains(toAddress))
            {
                ret = false;
            }
            if (ret)
            {
                _to.Add(toAddress);
            }
            return ret;
        }

        public bool AddCcAddress(string ccAddress)
        {
            // Same rule as AddToAddress, applied to the Cc list.
            bool ret = !string.IsNullOrEmpty(ccAddress) && !_cc.Contains(ccAddress);
            if (ret)
            {
                _cc.Add(ccAddress);
            }
            return ret;
        }

        public bool AddBccAddress(string bccAddress)
        {
            // Same rule as AddToAddress, applied to the Bcc list.
            bool ret = !string.IsNullOrEmpty(bccAddress) && !_bcc.Contains(bccAddress);
            if (ret)
            {
                _bcc.Add(bccAddress);
            }
            return ret;
        }

        public bool RemoveToAddress(string toAddress)
        {
            bool ret = true;
            // A null or absent address returns false. Otherwise the first occurrence is removed
            // and true is returned.
            if (toAddress == null)
            {
                ret = false;
            }

            if (ret && _to.Contains(toAddress))
            {
                ret = _to.Remove(toAddress);
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        public bool RemoveCcAddress(string ccAddress)
        {
            // Same rule as RemoveToAddress, applied to the Cc list.
            bool ret = ccAddress != null;

            if (ret && _cc.Contains(ccAddress))
            {
                ret = _cc.Remove(ccAddress);
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        public bool RemoveBccAddress(string bccAddress)
        {
            bool ret = bccAddress != null;

            if (ret && _bcc.Contains(bccAddress))
            {
                ret = _bcc.Remove(bccAddress);
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        public bool AddAttachment(IEmailAttachment attachment)
        {
            bool ret = true;
            // Only null is rejected. There is no duplicate check, so one attachment can be added
            // more than once.
            if (attachment == null)
            {
                ret = false;
            }
            if (ret)
            {
                _attachments.Add(attachment);
            }
            return ret;
        }

        public bool RemoveAttachment(IEmailAttachment attachment)
        {
            bool ret = true;
            if (attachment == null)
            {
                ret = false;
            }

            // Contains and Remove use the attachment's default equality, and only the first
            // occurrence is removed.
            if (ret && _attachments.Contains(attachment))
            {
                ret = _attachments.Remove(attachment);
            }
            else
            {
                ret = false;
            }

            return ret;
        }

        public void Dispose()
        {
            // Disposes only the attachments held in _attachments. Streams created for envelope
            // attachments belong to the Email that ComposeEmail returned.
            if (_attachments != null)
            {
                foreach (IEmailAttachment attachment in _attachments)
                {
                    attachment.Dispose();
                }
            }
        }

        private string GetTemplateContent(string templatePath, IFileStorageProvider fileStorage)
        {
            string ret;
            // A missing file yields an empty string, not null, so callers can use the result
            // without null checks.
            if (fileStorage.FileExists(templatePath))
            {
                using (StreamReader sr = new StreamReader(fileStorage.GetFile(templatePath).OpenRead()))
                {
                    ret = sr.ReadToEnd();
                }
            }
            else
            {
                return String.Empty;
            }
    
            return ret;
        }

        private string GetEnvelopeFilePath(string templateName, string language, IFileStorageProvider fileStorage)
        {
            // Example: language "de" and template "Welcome" give
            // templates\de\Welcome\Welcome.envelope. If that file is absent,
            // templates\en\Welcome\Welcome.envelope is returned without checking whether it
            // exists.
            string envelopeFile = Path.Combine(DEFAULT_EMAIL_TEMPLATE_FOLDER, String.Format("{0}\\{1}\\{2}.envelope", language, templateName, templateName));
            if (fileStorage.FileExists(envelopeFile))
            {
                return envelopeFile;
            }
            return Path.Combine(DEFAULT_EMAIL_TEMPLATE_FOLDER, String.Format("{0}\\{1}\\{2}.envelope", "en", templateName, templateName));
        }

        private string GetHtmlTemplateFilePath(string templateName, string language, IFileStorageProvider fileStorage)
        {
            // Same lookup and "en" fallback as the envelope, for the .html body.
            string htmlTemplate = Path.Combine(DEFAULT_EMAIL_TEMPLATE_FOLDER, String.Format("{0}\\{1}\\{2}.html", language, templateName, templateName));
            if (fileStorage.FileExists(htmlTemplate))  
            {
                return htmlTemplate;
            }
            return Path.Combine(DEFAULT_EMAIL_TEMPLATE_FOLDER, String.Format("{0}\\{1}\\{2}.html", "en", templateName, templateName));
        }

        private string ReplacePlaceHolders(Dictionary<string, string> placeholders, string body)
        {
            // Replacement is plain ordinal substring replacement, in dictionary order. For example
            // {"{name}": "Ann"} turns "Hi {name}" into "Hi Ann". A value that contains a later key
            // is replaced again, and an empty key makes string.Replace throw.
            if (placeholders != null && body != null)
            {
                foreach (KeyValuePair<string, string> replace in placeholders)
                {
                    body = body.Replace(replace.Key, replace.Value);
                }
            }
            return body;
        }
    }
}
