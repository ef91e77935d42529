using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Core.Server.Platform.Salesforce.Mappers
{
    /// <summary>Maps the records of a SOQL query answer (ContentDocument, Document and Folder rows) to locations.</summary>
    public class ILocationsFromSalesforceJson : MapperBase<JsonString, List<ILocation>>, IFromJson<List<ILocation>>
    {
        public ILocationsFromSalesforceJson(ICoreServiceFactory factory) : base(factory)
        {
        }

        public override List<ILocation> MapFrom(JsonString input, Func<List<ILocation>> creator)
        {
            if (input == null || string.IsNullOrWhiteSpace(input.Value))
                return new List<ILocation>();
            var records = JObject.Parse(input.Value)["records"] as JArray;
            return records == null ? new List<ILocation>() : records.OfType<JObject>().Select(MapRecord).Where(l => l != null).ToList();
        }

        internal static ILocation MapRecord(JObject record)
        {
            switch ((string)record["attributes"]?["type"])
            {
                case "ContentDocument":
                    var extension = (string)record["FileExtension"];
                    return Stamp(record, new CloudFile
                    {
                        Id = (string)record["Id"],
                        Name = string.IsNullOrEmpty(extension) ? (string)record["Title"] : (string)record["Title"] + "." + extension,
                        Extension = extension,
                        Size = (long?)record["ContentSize"] ?? 0,
                        ParentId = SalesforcePlatformSession.ROOT_FILE_ID,
                        DownloadUrl = (string)record["LatestPublishedVersionId"],
                        ResourceType = PlatformResourceType.File,
                    });
                case "Document":
                    var type = (string)record["Type"];
                    var name = (string)record["Name"];
                    return Stamp(record, new CloudFile
                    {
                        Id = (string)record["Id"],
                        Name = string.IsNullOrEmpty(type) || Path.HasExtension(name) ? name : name + "." + type,
                        Extension = type,
                        Size = (long?)record["BodyLength"] ?? 0,
                        ParentId = (string)record["FolderId"],
                        ResourceType = PlatformResourceType.Document,
                    });
                case "Folder":
                    return Stamp(record, new CloudFolder
                    {
                        Id = (string)record["Id"],
                        Filename = (string)record["Name"],
                        ParentId = SalesforcePlatformSession.ROOT_FOLDER_ID,
                        ResourceType = PlatformResourceType.Folder,
                    });
                default:
                    return null;
            }
        }

        private static ILocation Stamp(JObject record, CloudFile file)
        {
            file.Created = (DateTime?)record["CreatedDate"];
            file.LastModified = (DateTime?)record["LastModifiedDate"];
            file.CreatedBy = (string)record["CreatedBy"]?["Username"];
            file.ModifiedBy = (string)record["LastModifiedBy"]?["Username"];
            file.Platform = PlatformType.Salesforce;
            return file;
        }

        private static ILocation Stamp(JObject record, CloudFolder folder)
        {
            folder.Created = (DateTime?)record["CreatedDate"];
            folder.LastModified = (DateTime?)record["LastModifiedDate"];
            folder.CreatedBy = (string)record["CreatedBy"]?["Username"];
            folder.ModifiedBy = (string)record["LastModifiedBy"]?["Username"];
            folder.Platform = PlatformType.Salesforce;
            return folder;
        }
    }
}
