using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Models
{
    /// <summary>
    /// Email envelope. Used to compose an <see cref="IEmail"/>.
    /// </summary>
    public class Email : IEmail, IDisposable
    {
        private const string DEFAULT_FROM_ADDRESS = "noreply@sender.example";


        #region fields

        private string _from;
        private List<string> _to;
        private List<IEmailAttachment> _attachments;
        private bool _isBodyHtml;
        private string _subject;
        private string _body;
        private List<string> _cc;
        private List<string> _bcc;

        #endregion


        #region properties

        /// <summary>
        /// Addresses, one or more, emails will be sent to.
        /// </summary>
        public IReadOnlyList<string> To { get { return _to.AsReadOnly(); } }

        /// <summary>
        /// Email addresses that will be carbon copied.
        /// </summary>
        public IReadOnlyList<string> Cc { get { return _cc.AsReadOnly(); } }
        /// <summary>
        /// Email addresses that will be blind carbon copied.
        /// </summary>
        public IReadOnlyList<string> Bcc { get { return _bcc.AsReadOnly(); } }

        /// <summary>
        /// Email address that will be used as the origin address when delivering emails.
        /// </summary>
        public string From
        {
            get => _from;
            set => _from = value;
        }

        /// <summary>
        /// Subject line of the email.
        /// </summary>
        public string Subject
        {
            get => _subject;
            set => _subject = value;
        }

        /// <summary>
        /// Body of the email.
        /// </summary>
        public string Body
        {
            get => _body;
            set => _body = value;
        }

        /// <summary>
        /// Flag that indicates or determines whether the body is HTML.
        /// </summary>
        public bool IsBodyHtml
        {
            get => _isBodyHtml;
            set => _isBodyHtml = value;
        }

        /// <summary>
        /// Files to be attached to the email.
        /// </summary>
        public IReadOnlyList<IEmailAttachment> Attachments => _attachments == null ? (new List<IEmailAttachment>()).AsReadOnly() : _attachments.AsReadOnly();
        #endregion


        #region ctors

        /// <summary>
        /// Creates a new email with no content.
        /// </summary>
        public Email()
        {
            _to = new List<string>();
            _cc = new List<string>();
            _bcc = new List<string>();
            _attachments = new List<IEmailAttachment>();
        }

        /// <summary>
        /// Creates a new email with the provided content
        /// </summary>
        /// <param name="toAddress">One or more destination addressees</param>
        /// <param name="fromAddress">Email address messages will appear to be originating from</param>
        /// <param name="subject">Subject of the email</param>
        /// <param name="body">Body of the email</param>
        /// <param name="isBodyHtml">Flag indicating whether the email body is html</param>
        /// <param name="attachments">Email attachments</param>
        public Email(List<string> toAddress, string fromAddress, string subject, string body, bool isBodyHtml, List<IEmailAttachment> attachments)
        {
            Guard.ArgumentNotNull(toAddress, nameof(toAddress));

            _to = toAddress;
            _from = fromAddress;
            _subject = subject;
            _body = body;
            _isBodyHtml = isBodyHtml;
            _cc = new List<string>();
            _bcc = new List<string>();

            _attachments = new List<IEmailAttachment>();
            if (attachments != null)
            {
                foreach (var attachment in attachments)
                {
                    _attachments.Add(attachment);
                }
            }
        }
        #endregion


        #region methods

        /// <summary>
        ///  Factory function to avoid exposing different implementations of IEmail to client code.
        /// </summary>
        /// <returns>An implementation of <see cref="IEmail"/></returns>
        public IEmail ComposeEmail()
        {
            var attachments = new List<IEmailAttachment>();
            if (_attachments != null)
            {
                foreach (var attachment in _attachments)
                {
                    attachments.Add(attachment);
                }
            }

            // backfill the from address with a default if the client did not provide one explicitly
            var email = new Email(new List<string>(_to), string.IsNullOrEmpty(_from) ? DEFAULT_FROM_ADDRESS : _from, _subject, _body, _isBodyHtml, attachments);
            if (_cc != null)
            {
                foreach (var ccAddress in _cc)
                {
                    email.AddCcAddress(ccAddress);
                }
            }
            if (_bcc != null)
            {
                foreach (var bccAddress in _bcc)
                {
                    email.AddBccAddress(bccAddress);
                }
            }

            return email;
        }

        /// <summary>
        /// Add an email address to the intended audience.
        /// </summary>
        /// <param name="toAddress">Address to add</param>
        /// <returns>Returns true if email is added to the audience's addressee collection</returns>
        public bool AddToAddress(string toAddress)
        {
            var success = true;
            if (string.IsNullOrEmpty(toAddress) || _to.Contains(toAddress))
            {
                success = false;
            }
            if (success) { _to.Add(toAddress); }
            return success;
        }

        /// <summary>
        /// Add an address to the list of carbon copies.
        /// </summary>
        /// <param name="ccAddress">Address to add</param>
        /// <returns>Returns true if address is added to the Cc addressee collection</returns>
        public bool AddCcAddress(string ccAddress)
        {
            var success = !string.IsNullOrEmpty(ccAddress) && !_cc.Contains(ccAddress);
            if (success) { _cc.Add(ccAddress); }
            return success;
        }

        /// <summary>
        /// Adds an address to the list of blind carbon copies.
        /// </summary>
        /// <param name="bccAddress">Address to add</param>
        /// <returns>Returns true if address is added to the Bcc addressee collection</returns>
        public bool AddBccAddress(string bccAddress)
        {
            var success = !string.IsNullOrEmpty(bccAddress) && !_bcc.Contains(bccAddress);
            if (success) { _bcc.Add(bccAddress); }
            return success;
        }

        /// <summary>
        /// Removes an address as an intended receiver.
        /// </summary>
        /// <param name="toAddress">Address to remove</param>
        /// <returns>Returns true if address is remove from the collection of destination addressees</returns>
        public bool RemoveToAddress(string toAddress)
        {
            var success = true;
            if (toAddress == null) { success = false; }

            if (success && _to.Contains(toAddress))
            {
                success = _to.Remove(toAddress);
            }
            else { success = false; }

            return success;
        }

        /// <summary>
        /// Removes an address to the list of carbon copies.
        /// </summary>
        /// <param name="ccAddress">Address to remove</param>
        /// <returns>Returns true if address was removed from the Cc addressee collection</returns>
        public bool RemoveCcAddress(string ccAddress)
        {
            var success = ccAddress != null;
            if (success && _cc.Contains(ccAddress))
            {
                success = _cc.Remove(ccAddress);
            }
            else { success = false; }
            return success;
        }

        /// <summary>
        /// Removes an address to the list of blind carbon copies.
        /// </summary>
        /// <param name="bccAddress">Address to remove</param>
        /// <returns>Returns true if address was removed from the Bcc addressee collection</returns>
        public bool RemoveBccAddress(string bccAddress)
        {
            var success = bccAddress != null;
            if (success && _bcc.Contains(bccAddress))
            {
                success = _bcc.Remove(bccAddress);
            }
            else { success = false; }
            return success;
        }

        /// <summary>
        /// Add a file attachment the delivery payload.
        /// </summary>
        /// <param name="attachment">Attachment to add</param>
        /// <returns>Returns true if the attachment was added</returns>
        public bool AddAttachment(IEmailAttachment attachment)
        {
            var success = true;
            if (attachment == null) { success = false; }
            if (success) { _attachments.Add(attachment); }
            return success;
        }

        public bool RemoveAttachment(IEmailAttachment attachment)
        {
            var success = true;
            if (attachment == null) { success = false; }
            if (success && _attachments.Contains(attachment)) { success = _attachments.Remove(attachment); }
            else { success = false; }
            return success;
        }

        /// <summary>
        /// Implements <see cref="IDisposable"/>
        /// </summary>
        public void Dispose()
        {
            if (_attachments != null)
            {
                foreach (var attachment in _attachments)
                {
                    ((IDisposable)attachment).Dispose();
                }
            }
        }

        #endregion
    }
}
