/*
 * Carries a subject and an attachment list that Json.NET reads and writes under the lowercase keys
 * "subject" and "attachments".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Models
{
    public class Envelope
    {
        [JsonProperty(PropertyName = "subject")]
        public string Subject { get; set; }

        [JsonProperty(PropertyName = "attachments")]
        public List<string> Attachments { get; set; }
    }
}
