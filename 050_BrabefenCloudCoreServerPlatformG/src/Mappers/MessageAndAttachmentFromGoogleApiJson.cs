/*
 * Turns one Gmail message resource into a list: a CloudEmailMessage first, then one
 * CloudAttachment per top-level payload part carrying an attachmentId. GetPayloadHeaders picks the
 * subject and the first parseable Received header. ParseDateAndTime extracts a date and time from
 * that header with the two regular expressions, and the result fills all four message timestamps.
 */
using System;
using System.Collections;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Brabefen.Cloud.Core.Server.Platform.Google.Mappers
{
    public class MessageAndAttachmentFromGoogleApiJson : MapperBase<JsonString, List<ILocation>>, IFromJson<List<ILocation>>
    {
        /// <summary>
        /// Finds a day, an optional ordinal suffix, a three-letter month name with any trailing
        /// letters of the full name, and a two- or four-digit year. The parts are separated by
        /// spaces, commas or hyphens, and the match must not sit inside a longer word or number.
        /// </summary>
        public const string DateRegex =
            @"(?:^|[^\d\w:])(?'day'\d{1,2})(?:-?st\s+|-?th\s+|-?rd\s+|-?nd\s+|-|\s+)(?'month'Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)[uarychilestmbro]*(?:\s*,?\s*|-)'?(?'year'\d{2}|\d{4})(?=$|[^\d\w])";
        /// <summary>
        /// Matches hh:mm:ss with a signed offset, colon optional, only at the start of the text it
        /// is given. The time must come after whitespace with an optional comma, the word at, or a
        /// T or hyphen. It runs without IgnoreCase, so at and T must be written exactly so.
        /// </summary>
        public const string TimeRegex =
            @"(?<=^\s*,?\s+|^\s*at\s*|^\s*[T\-]\s*)(?'hour'\d{2})\s*:\s*(?'minute'\d{2})\s*:\s*(?'second'\d{2})\s+(?'offset_sign'[\+\-])(?'offset_hh'\d{2}):?(?'offset_mm'\d{2})(?=$|[^\d\w])";

        #region Members 

        private List<string> _fields = new List<string>()
        {
           "id",
           "sizeEstimate",
           "payload",
           "parts",
           "mimeType",
           "filename",
           "body",
           "attachmentId",
           "size",
           "headers",
           "X-MS-Has-Attach",
           "internalDate",
           "Subject",
           "value",
           "labelIds",
           "Received",
           "From",
           "To"
        };
        #endregion

        #region Constructors 
        public MessageAndAttachmentFromGoogleApiJson(ICoreServiceFactory factory)
            : base(factory)
        {
        }
        #endregion

        #region Methods 

        public override List<ILocation> MapFrom(JsonString input)
        {
            List<ILocation> objects = new List<ILocation>();
            ILocation message = null;

            var serializer = new JavaScriptSerializer();
            var data = serializer.Deserialize<Dictionary<string, object>>(input.ToString());
            // A null or empty object produces an empty list. Otherwise id, sizeEstimate and a
            // payload with a headers list are required.
            if (data != null && data.Count > 0)
            {
                var id = data[_fields[0]].ToString();
                ArrayList labelIds = data.ContainsKey(_fields[14]) ? (ArrayList)data[_fields[14]] : null;
                List<string> attachmentIds = new List<string>();
                Dictionary<string, object> payload = (Dictionary<string, object>)data[_fields[2]];
                PayloadHeaders headers = GetPayloadHeaders((ArrayList)payload[_fields[9]]);
                // Body stays empty, and Created, LastModified, Received and Sent all take the
                // parsed Received header, so all are null when none parsed. IsFromMe is true only
                // when labelIds contains SENT.
                message = new CloudEmailMessage()
                {
                    Id = id,
                    Subject = headers.Subject,
                    Body = string.Empty,
                    Size = Convert.ToInt64(data[_fields[1]].ToString()),
                    Labels = labelIds != null ? labelIds.Cast<string>().ToList() : new List<string>(),
                    Created = headers.Received,
                    LastModified = headers.Received,
                    Received = headers.Received,
                    Sent = headers.Received,
                    IsFromMe = labelIds != null && labelIds.Contains("SENT"),
                    AsOf = DateTime.UtcNow,
                    ResourceType = PlatformResourceType.EmailMessage,
                    Platform = PlatformType.Google,
                };

                // add the parent message
                objects.Add(message);
                // Only direct parts of the payload are inspected. Each must have a body
                // dictionary, and bodies without attachmentId are skipped. AttachmentIds is set
                // only when parts exist.
                if (payload.ContainsKey(_fields[3]))
                {
                    foreach (object part in (ArrayList)payload[_fields[3]])
                    {
                        Dictionary<string, object> body = (Dictionary<string, object>)((Dictionary<string, object>)part)[_fields[6]];
                        if (body.ContainsKey(_fields[7]))
                        {
                            attachmentIds.Add(body[_fields[7]].ToString());
                            ((CloudEmailMessage)message).HasAttachments = true;
                            // Size is the body size divided by 1.37 and rounded, so 1370 becomes
                            // 1000; a missing size gives 0.
                            ILocation attachment = new CloudAttachment()
                            {
                                Id = body[_fields[7]].ToString(),
                                ParentId = id,
                                Size = body.ContainsKey(_fields[8]) && body[_fields[8]] != null ? Convert.ToInt64(Convert.ToInt64(body[_fields[8]]) / 1.37) : 0,
                                AsOf = DateTime.UtcNow,
                                ResourceType = PlatformResourceType.Attachment,
                                Platform = PlatformType.Google,
                            };
                            // add attachment objects
                            objects.Add(attachment);
                        }
                    }
                    ((CloudEmailMessage)message).AttachmentIds = attachmentIds;
                }
            }

            return objects;
        }

        /// <summary>
        /// Fills each field from the first matching header and ignores later duplicates.
        /// ContainsValue matches a header whenever any of its values equals the wanted name. The
        /// else-if chain lets one header fill at most one field.
        /// </summary>
        private PayloadHeaders GetPayloadHeaders(ArrayList headerList)
        {
            PayloadHeaders headers = new PayloadHeaders();
            foreach (Dictionary<string, object> headerData in headerList)
            {
                if (string.IsNullOrEmpty(headers.Subject) && headerData.ContainsValue(_fields[12]))
                {
                    headers.Subject = headerData[_fields[13]].ToString();
                }
                else if (string.IsNullOrEmpty(headers.From) && headerData.ContainsValue(_fields[16]))
                {
                    headers.From = headerData[_fields[13]].ToString();
                }
                else if (string.IsNullOrEmpty(headers.To) && headerData.ContainsValue(_fields[17]))
                {
                    headers.To = headerData[_fields[13]].ToString();
                }
                else if (headers.Received == null && headerData.ContainsValue(_fields[15]))
                {
                    // If parsing returns null, Received stays null and the next Received header is
                    // tried.
                    headers.Received = ParseDateAndTime(headerData[_fields[13]].ToString());
                }
            }
            return headers;
        }

        /// <summary>
        /// Returns null when no date is found, the date alone when no time follows it, and
        /// otherwise both joined. Convert.ToDateTime uses the current culture, and an offset turns
        /// the result into local time.
        /// </summary>
        private DateTime? ParseDateAndTime(string data)
        {
            string date, time;
            var match = Regex.Match(data, DateRegex, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            if (match.Success)
            {
                date = match.Value;
            }
            else { return null; }

            // The time is searched only in the text after the date, and the anchored lookbehind
            // requires it to follow the date directly.
            var timeMatch = Regex.Match(data.Substring(match.Index + match.Length), TimeRegex, RegexOptions.Compiled);

            if (timeMatch.Success)
            {
                time = timeMatch.Value;
            }
            else { return Convert.ToDateTime(date); }

            if (!string.IsNullOrEmpty(date) && !string.IsNullOrEmpty(time))
            {
                return Convert.ToDateTime(date.Trim() + " " + time.Trim());
            }

            return null;
        }
        #endregion

    }

    /// <summary>
    /// Holds the header values collected by GetPayloadHeaders. MapFrom copies only Subject and
    /// Received onto the message.
    /// </summary>
    public class PayloadHeaders
    {
        public string Subject { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public DateTime? Received { get; set; }
    }
}
