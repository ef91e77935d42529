/*
 * Turns one deserialized Graph attachment object, a string-keyed dictionary, into a CloudFile
 * tagged as an Exchange Online file. It copies the id, name, size and last-modified time,
 * converting the time to UTC, and adds the content type and inline flag as extra properties only
 * when those keys are present.
 */
using System;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Models.Mappers;

namespace Brabefen.Cloud.Platform.ExchangeOnline.Mappers
{
    public class AttachmentFileFromGraphAttachment : MapperBase2<Dictionary<string, object>, CloudFile>
    {
        /// <summary>
        /// Of these keys, id, name, size and lastModifiedDateTime are read by indexer in MapFrom,
        /// so they must be present.
        /// </summary>
        private const string ID = "id";
        private const string NAME = "name";
        private const string CONTENTTYPE = "contentType";
        private const string ISINLINE = "isInline";
        private const string SIZE = "size";
        private const string LASTMODIFIEDDATETIME = "lastModifiedDateTime";

        public AttachmentFileFromGraphAttachment()
        { }

        public override CloudFile MapFrom(Dictionary<string, object> input)
        {
            CloudFile file = new CloudFile();
            if (input != null)
            {
                // A missing required key throws KeyNotFoundException, while a null input skips
                // this block and returns an empty CloudFile.
                file.Id = Convert.ToString(input[ID]);
                file.Name =Convert.ToString(input[NAME]);
                // Convert.ToInt32 throws OverflowException for a size above Int32.MaxValue.
                file.Size = Convert.ToInt32(input[SIZE]);
                file.LastModified = Convert.ToDateTime(input[LASTMODIFIEDDATETIME]).ToUniversalTime();
                file.ResourceType = PlatformResourceType.File;
                file.Platform = PlatformType.ExchangeOnline;
                if (input.ContainsKey(CONTENTTYPE))
                {
                    file.AddProperty("ContentType", Convert.ToString(input[CONTENTTYPE]));
                }
                if (input.ContainsKey(ISINLINE))
                {
                    file.AddProperty("IsInline", Convert.ToBoolean(input[ISINLINE]));
                }
            }
            return file;
        }
    }
}
