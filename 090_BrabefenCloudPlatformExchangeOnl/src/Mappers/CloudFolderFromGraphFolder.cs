/*
 * Turns one deserialized Graph mail folder object into a CloudFolder for Exchange Online. The id,
 * display name and parent id are copied directly, and the three count fields become extra
 * properties when present. Creation and last-modified times come from the
 * singleValueExtendedProperties array: MapFrom passes it to GetExtendedProperties, which fills a
 * scratch CloudFolder, and only that folder's two dates are copied back.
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
    public class CloudFolderFromGraphFolder : MapperBase2<Dictionary<string, object>, CloudFolder>
    {
        private const string ID = "id";
        private const string VALUE = "value";
        private const string DISPLAY_NAME = "displayName";
        private const string CHILD_FOLDER_COUNT = "childFolderCount";
        private const string PARENT_FOLDER_ID = "parentFolderId";
        private const string UNREAD_ITEM_COUNT = "unreadItemCount";
        private const string TOTAL_ITEM_COUNT = "totalItemCount";
        private const string SINGLE_VALUE_EXTENDED_PROPERTIES = "singleValueExtendedProperties";
        /// <summary>
        /// These are compared against each extended property entry's id; only these two ids are
        /// mapped and any other id is ignored.
        /// </summary>
        private const string LAST_MODIFIED = "SystemTime 0x3008";
        private const string CREATION_TIME = "SystemTime 0x3007";

        public CloudFolderFromGraphFolder()
        {}

        public override CloudFolder MapFrom(Dictionary<string, object> input)
        {
            CloudFolder folder = new CloudFolder();
            if (input != null)
            {
                // id, displayName and parentFolderId are required keys, and a missing one throws
                // KeyNotFoundException; a null input returns an empty CloudFolder.
                folder.Id = Convert.ToString(input[ID]);
                folder.Name = Convert.ToString(input[DISPLAY_NAME]);
                folder.ParentId = Convert.ToString(input[PARENT_FOLDER_ID]);
                // Folder is the type set here; ILocationsFromGraphApiJson relabels top-level
                // folder lists as MailFolder afterwards.
                folder.ResourceType = PlatformResourceType.Folder;
                folder.Platform = PlatformType.ExchangeOnline;

                if (input.ContainsKey(CHILD_FOLDER_COUNT))
                {
                    folder.AddProperty("ChildFolderCount", Convert.ToInt32(input[CHILD_FOLDER_COUNT]));
                }
                if (input.ContainsKey(UNREAD_ITEM_COUNT))
                {
                    folder.AddProperty("UnreadItemCount", Convert.ToInt32(input[UNREAD_ITEM_COUNT]));
                }
                if (input.ContainsKey(TOTAL_ITEM_COUNT))
                {
                    folder.AddProperty("TotalItemCount", Convert.ToInt32(input[TOTAL_ITEM_COUNT]));
                }

                if (input.ContainsKey(SINGLE_VALUE_EXTENDED_PROPERTIES))
                {
                    // A JSON null for the array casts to null and is skipped by the check below,
                    // which leaves Created and LastModified at their defaults.
                    var extendedProperties = (ArrayList)input[SINGLE_VALUE_EXTENDED_PROPERTIES];
                    if (extendedProperties != null)
                    {
                        CloudFolder cloudFolder = GetExtendedProperties(extendedProperties);
                        folder.Created = cloudFolder.Created;
                        folder.LastModified = cloudFolder.LastModified;
                    }
                }
            }
            return folder;
        }

        private CloudFolder GetExtendedProperties(ArrayList extendedProperties)
        {
            CloudFolder folder = new CloudFolder();

            // Entries that are not objects, or that lack id or value, are skipped, and if an id
            // appears twice the later entry wins. Values go through ToUniversalTime, which treats
            // a time of unspecified kind as local.
            foreach (var configuration in extendedProperties)
            {
                var extProperties = configuration as Dictionary<string, object>;
                if (extProperties != null
                    && extProperties.ContainsKey(ID)
                    && extProperties.ContainsKey(VALUE))
                {
                    switch (Convert.ToString(extProperties[ID]))
                    {
                        case LAST_MODIFIED:
                            folder.LastModified = Convert.ToDateTime(extProperties[VALUE]).ToUniversalTime();
                            break;
                        case CREATION_TIME:
                            folder.Created = Convert.ToDateTime(extProperties[VALUE]).ToUniversalTime();
                            break;
                    }
                }
            }

            return folder;
        }
    }
}
