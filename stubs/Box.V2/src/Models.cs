// Stand-in for the Box.V2 SDK's models (Box.V2.Models): the entities, collections and requests 058's connector uses,
// read from and written as the Box API's JSON.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Box.V2.Models
{
    public enum BoxType { file, folder, comment, user, group, collaboration, web_link, enterprise }

    public class BoxEntity
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
    }

    public class BoxItem : BoxEntity
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("etag")] public string ETag { get; set; }
        [JsonProperty("size")] public long? Size { get; set; }
        [JsonProperty("created_at")] public DateTime? CreatedAt { get; set; }
        [JsonProperty("modified_at")] public DateTime? ModifiedAt { get; set; }
        [JsonProperty("parent")] public BoxFolder Parent { get; set; }
        [JsonProperty("path_collection")] public BoxCollection<BoxFolder> PathCollection { get; set; }
        [JsonProperty("created_by")] public BoxUser CreatedBy { get; set; }
        [JsonProperty("modified_by")] public BoxUser ModifiedBy { get; set; }
        [JsonProperty("owned_by")] public BoxUser OwnedBy { get; set; }
        [JsonProperty("shared_link")] public BoxSharedLink SharedLink { get; set; }
    }

    public class BoxFile : BoxItem { }

    public class BoxFolder : BoxItem { }

    public class BoxSharedLink
    {
        [JsonProperty("url")] public string Url { get; set; }
    }

    public class BoxUser : BoxEntity
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("login")] public string Login { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("role")] public string Role { get; set; }
        [JsonProperty("job_title")] public string JobTitle { get; set; }
        [JsonProperty("space_amount")] public long? SpaceAmount { get; set; }
        [JsonProperty("space_used")] public long? SpaceUsed { get; set; }
        [JsonProperty("max_upload_size")] public long? MaxUploadSize { get; set; }
        [JsonProperty("created_at")] public DateTime? CreatedAt { get; set; }
        [JsonProperty("modified_at")] public DateTime? ModifiedAt { get; set; }
    }

    public class BoxComment : BoxEntity
    {
        [JsonProperty("message")] public string Message { get; set; }
        [JsonProperty("is_reply_comment")] public bool IsReplyComment { get; set; }
        [JsonProperty("created_by")] public BoxUser CreatedBy { get; set; }
        [JsonProperty("created_at")] public DateTime? CreatedAt { get; set; }
        [JsonProperty("modified_at")] public DateTime? ModifiedAt { get; set; }
        [JsonProperty("item")] public BoxEntity Item { get; set; }
    }

    public class BoxFileVersion : BoxEntity
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("size")] public long? Size { get; set; }
        [JsonProperty("created_at")] public DateTime? CreatedAt { get; set; }
        [JsonProperty("modified_at")] public DateTime? ModifiedAt { get; set; }
        [JsonProperty("modified_by")] public BoxUser ModifiedBy { get; set; }
    }

    public class BoxCollection<T> where T : class
    {
        [JsonProperty("total_count")] public int TotalCount { get; set; }
        [JsonProperty("entries")] public List<T> Entries { get; set; } = new List<T>();
        [JsonProperty("offset")] public int Offset { get; set; }
        [JsonProperty("limit")] public int Limit { get; set; }
    }

    public class BoxRequestEntity
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(StringEnumConverter))] public BoxType? Type { get; set; }
    }

    public class BoxItemRequest : BoxRequestEntity
    {
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string Name { get; set; }
        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)] public string Description { get; set; }
        [JsonProperty("parent", NullValueHandling = NullValueHandling.Ignore)] public BoxRequestEntity Parent { get; set; }
    }

    public class BoxFileRequest : BoxItemRequest
    {
        [JsonProperty("content_created_at", NullValueHandling = NullValueHandling.Ignore)] public DateTime? ContentCreatedAt { get; set; }
        [JsonProperty("content_modified_at", NullValueHandling = NullValueHandling.Ignore)] public DateTime? ContentModifiedAt { get; set; }
    }

    public class BoxFolderRequest : BoxItemRequest { }

    public class BoxCommentRequest
    {
        [JsonProperty("item")] public BoxRequestEntity Item { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }
}
