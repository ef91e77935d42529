/*
 * Converts one deserialized Graph message into a CloudFile of type MailItem for Exchange Online,
 * named after its subject with an .eml suffix. The size is an estimate built from the body text
 * length plus the declared sizes of any expanded attachments, and the sender address fills both
 * CreatedBy and ModifiedBy. Flags, dates, importance and the from, to, cc, bcc and reply-to
 * addresses are added as extra properties only when their keys are present. Recipient lists are
 * flattened to semicolon-separated strings by GetEmailAddressList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Platform.ExchangeOnline.Mappers
{
    public class MessageFileFromGraphMessage : MapperBase2<Dictionary<string, object>, CloudFile>
    {
        /// <summary>
        /// content is looked up both at the top level of the message and inside the body object.
        /// </summary>
        private const string ID = "id";
        private const string PARENTFOLDERID = "parentFolderId";
        private const string SUBJECT = "subject";
        private const string BODY = "body";
        private const string HASATTACHMENTS = "hasAttachments";
        private const string CREATEDDATETIME = "createdDateTime";
        private const string LASTMODIFIEDDATETIME = "lastModifiedDateTime";
        private const string RECEIVEDDATETIME = "receivedDateTime";
        private const string SENTDATETIME = "sentDateTime";
        private const string ISDRAFT = "isDraft";
        private const string CONTENT = "content";
        private const string SENDER = "sender";
        private const string EMAILADDRESS = "emailAddress";
        private const string ADDRESS = "address";
        private const string ATTACHMENTS = "attachments";
        private const string ATTACHMENT_SIZE = "size";
        private const string ISREAD = "isRead";
        private const string IMPORTANCE = "importance";
        private const string FROM = "from";
        private const string TO = "toRecipients";
        private const string CC = "ccRecipients";
        private const string BCC = "bccRecipients";
        private const string REPLYTO = "replyTo";

        public MessageFileFromGraphMessage()
        {}

        public override CloudFile MapFrom(Dictionary<string, object> input)
        {
            CloudFile file = new CloudFile();
            if (input != null)
            {
                // id, parentFolderId, subject, hasAttachments, createdDateTime and
                // lastModifiedDateTime are read by indexer, so a missing one throws
                // KeyNotFoundException; a null input returns an empty CloudFile.
                file.Id = Convert.ToString(input[ID]);
                file.ParentId = Convert.ToString(input[PARENTFOLDERID]);
                // A subject of "Hello" gives the name "Hello.eml", and a null subject gives
                // ".eml", because Convert.ToString returns an empty string for null.
                file.Name = String.Format("{0}.eml", Convert.ToString(input[SUBJECT]));
                file.AddProperty("cntly.properties.subject", Convert.ToString(input[SUBJECT]));
                // The hasAttachments flag marks the message as a container.
                file.IsContainer = Convert.ToBoolean(input[HASATTACHMENTS]);
                // Unlike the attachment and folder mappers, these dates are stored as
                // Convert.ToDateTime returns them, without ToUniversalTime.
                file.Created = Convert.ToDateTime(input[CREATEDDATETIME]);
                file.LastModified = Convert.ToDateTime(input[LASTMODIFIEDDATETIME]);
                file.ResourceType = PlatformResourceType.MailItem;
                file.Platform = PlatformType.ExchangeOnline;
                if (input.ContainsKey(BODY))
                {
                    // The body must be an object with a content key. This step assigns Size rather
                    // than adding to it, so it has to run before the attachment total is added.
                    var bodyObj = (Dictionary<string, object>)input[BODY];
                    file.Size = GetMessageSize(Convert.ToString(bodyObj[CONTENT]));
                }

                if (input.ContainsKey(ATTACHMENTS))
                {
                    var attachments = (ArrayList)input[ATTACHMENTS];
                    // The += puts the attachment total on top of the body estimate: an 8-character
                    // body (16) plus attachments of 100 and 250 gives 366.
                    file.Size += GetAttachmentsSize(attachments);
                }

                file.CreatedBy = GetCreatedBy(input);
                // Because ModifiedBy reuses the sender, both are empty when the sender or its
                // nested address is missing.
                file.ModifiedBy = file.CreatedBy;
                if (input.ContainsKey(HASATTACHMENTS))
                {
                    file.AddProperty("cntly.properties.has_attachments", Convert.ToBoolean(input[HASATTACHMENTS]));
                }
                if (input.ContainsKey(RECEIVEDDATETIME))
                {
                    file.AddProperty("cntly.properties.received", Convert.ToDateTime(input[RECEIVEDDATETIME]));
                }
                if (input.ContainsKey(SENTDATETIME))
                {
                    file.AddProperty("cntly.properties.sent", Convert.ToDateTime(input[SENTDATETIME]));
                }

                if (input.ContainsKey(ISDRAFT))
                {
                    file.AddProperty("cntly.properties.is_draft", Convert.ToBoolean(input[ISDRAFT]));
                }

                if (input.ContainsKey(CONTENT))
                {
                    file.AddProperty("Content", Convert.ToString(input[CONTENT]));
                }

                if (input.ContainsKey(ISREAD))
                {
                    file.AddProperty("IsRead", Convert.ToBoolean(input[ISREAD]));
                }

                if (input.ContainsKey(IMPORTANCE))
                {
                    file.AddProperty("Importance", Convert.ToString(input[IMPORTANCE]));
                }

                if (input.ContainsKey(FROM))
                {
                    // "from" is a single object holding emailAddress.address, whereas the
                    // recipient keys below hold arrays of such objects.
                    var addressFrom = (Dictionary<string, object>)input[FROM];
                    file.AddProperty("From", GetEmailAddress(addressFrom));
                }

                if (input.ContainsKey(TO))
                {
                    var addressList = (ArrayList)input[TO];
                    file.AddProperty("To", GetEmailAddressList(addressList));
                }

                if (input.ContainsKey(CC))
                {
                    var addressList = (ArrayList)input[CC];
                    file.AddProperty("Cc", GetEmailAddressList(addressList));
                }

                if (input.ContainsKey(BCC))
                {
                    var addressList = (ArrayList)input[BCC];
                    file.AddProperty("Bcc", GetEmailAddressList(addressList));
                }

                if (input.ContainsKey(REPLYTO))
                {
                    var addressList = (ArrayList)input[REPLYTO];
                    file.AddProperty("ReplyTo", GetEmailAddressList(addressList));
                }
            }
            return file;
        }

        private long GetAttachmentsSize(ArrayList attachments)
        {
            long totalAttachmentsSize = 0;
            if (attachments != null && attachments.Count > 0)
            {
                // Attachments without a size key add nothing, and a null or empty list gives 0.
                foreach (Dictionary<string, object> attachment in attachments)
                {
                    if (attachment.ContainsKey(ATTACHMENT_SIZE))
                    {
                        totalAttachmentsSize += Convert.ToInt64(attachment[ATTACHMENT_SIZE]);
                    }
                }
            }
            return totalAttachmentsSize;
        }

        private string GetCreatedBy(Dictionary<string, object> input)
        {
            string createdBy = string.Empty;
            // Each level (sender, then emailAddress, then address) is checked for presence and
            // null before the next is read, so a missing level yields an empty string.
            if (input.ContainsKey(SENDER))
            {
                var sender = (Dictionary<string, object>) input[SENDER];
                if (sender != null && sender.ContainsKey(EMAILADDRESS))
                {
                    var emailAddress = (Dictionary<string, object>)sender[EMAILADDRESS];
                    if (emailAddress != null && emailAddress.ContainsKey(ADDRESS))
                    {
                        createdBy = Convert.ToString(emailAddress[ADDRESS]);
                    }
                }
            }
            return createdBy;
        }

        private long GetMessageSize(string content)
        {
            // Null or empty content counts as 0. Otherwise the estimate is two bytes per
            // character: "Hi there" (8 characters) gives 16.
            if (String.IsNullOrEmpty(content))
            {
                return 0;
            }
            var encoding = System.Text.Encoding.ASCII;
            encoding.GetBytes(content);
            return content.Length * 2;
        }

        private string GetEmailAddress(Dictionary<string, object> list)
        {
            string emailAddress = string.Empty;

            // Same walk as GetCreatedBy, applied to one from object; a null object or a missing
            // level gives an empty string.
            if (list != null && list.ContainsKey(EMAILADDRESS))
            {
                var emailAddressObj = (Dictionary<string, object>)list[EMAILADDRESS];
                if (emailAddressObj != null && emailAddressObj.ContainsKey(ADDRESS))
                {
                    emailAddress = Convert.ToString(emailAddressObj[ADDRESS]);
                }
            }
            return emailAddress;
        }

        private string GetEmailAddressList(ArrayList list)
        {
            System.Text.StringBuilder strBld = new System.Text.StringBuilder();
            if (list != null && list.Count > 0)
            {
                foreach (var item in list)
                {
                    // Each recipient must be an object with an emailAddress key, which is read by
                    // indexer; recipients whose address is null or missing are skipped.
                    var obj = (Dictionary<string, object>)item;
                    var emailAddressObj = (Dictionary<string, object>)obj[EMAILADDRESS];
                    if (emailAddressObj != null && emailAddressObj.ContainsKey(ADDRESS))
                    {
                        strBld.Append(Convert.ToString(emailAddressObj[ADDRESS]));
                        strBld.Append(";");
                    }
                }
            }
            // Removing the last character drops the trailing separator, so ["a@x", "b@x"] becomes
            // "a@x;b@x" and an empty list gives "".
            if (strBld.Length > 0) strBld.Remove(strBld.Length - 1, 1);

            return strBld.ToString();
        }
    }
}
