// Stand-in for the EWS Managed API's Folder, Item, EmailMessage and their property types (Microsoft.Exchange.WebServices.Data):
// binding, saving, updating, moving and deleting go to the service one operation each.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum DeleteMode { HardDelete, MoveToDeletedItems }

    public enum MapiPropertyType { Integer }

    public enum BasePropertySet { IdOnly }

    public enum FolderTraversal { Shallow }

    public class PropertyDefinitionBase
    {
        internal PropertyDefinitionBase(string name) { Name = name; }
        public string Name { get; }
    }

    public static class ItemSchema { public static readonly PropertyDefinitionBase MimeContent = new PropertyDefinitionBase("MimeContent"); }

    public static class FolderSchema { public static readonly PropertyDefinitionBase DisplayName = new PropertyDefinitionBase("DisplayName"); }

    public sealed class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType) : base("0x" + tag.ToString("X4")) { Tag = tag; MapiType = mapiType; }
        public int? Tag { get; }
        public MapiPropertyType MapiType { get; }
    }

    public sealed class PropertySet
    {
        public PropertySet(params PropertyDefinitionBase[] additionalProperties) : this(BasePropertySet.IdOnly, additionalProperties) { }
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            BasePropertySet = basePropertySet;
            Properties = additionalProperties.ToList();
        }
        public BasePropertySet BasePropertySet { get; }
        internal List<PropertyDefinitionBase> Properties { get; }
    }

    public sealed class FolderView
    {
        public FolderView(int pageSize) { PageSize = pageSize; }
        public int PageSize { get; }
        public PropertySet PropertySet { get; set; }
        public FolderTraversal Traversal { get; set; }
    }

    public abstract class SearchFilter
    {
        public sealed class IsEqualTo : SearchFilter
        {
            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value) { PropertyDefinition = propertyDefinition; Value = value; }
            public PropertyDefinitionBase PropertyDefinition { get; }
            public object Value { get; }
        }
    }

    public sealed class MimeContent
    {
        public MimeContent(string characterSet, byte[] content) { CharacterSet = characterSet; Content = content; }
        public string CharacterSet { get; set; }
        public byte[] Content { get; set; }
    }

    public class Folder
    {
        private readonly ExchangeService _service;

        public Folder(ExchangeService service) { _service = service; }

        public FolderId Id { get; private set; }
        public string DisplayName { get; set; }
        public string FolderClass { get; set; }

        public static Folder Bind(ExchangeService service, FolderId id) => FromJson(service, service.Call("GetFolder", new JObject { ["FolderId"] = id.ToString() }));

        internal static Folder FromJson(ExchangeService service, JObject json)
            => new Folder(service) { Id = new FolderId((string)json["Id"]), DisplayName = (string)json["DisplayName"], FolderClass = (string)json["FolderClass"] };

        public void Save(FolderId parentFolderId)
        {
            var answer = _service.Call("CreateFolder", new JObject { ["ParentFolderId"] = parentFolderId.ToString(), ["DisplayName"] = DisplayName, ["FolderClass"] = FolderClass });
            Id = new FolderId((string)answer["Id"]);
        }

        public void Update() => _service.Call("UpdateFolder", new JObject { ["FolderId"] = Id.ToString(), ["DisplayName"] = DisplayName });

        public void Delete(DeleteMode deleteMode) => _service.Call("DeleteFolder", new JObject { ["FolderId"] = Id.ToString(), ["DeleteType"] = deleteMode.ToString() });
    }

    public class Item
    {
        protected readonly ExchangeService Service;
        private readonly Dictionary<string, object> _extendedProperties = new Dictionary<string, object>();

        protected Item(ExchangeService service) { Service = service; }

        public ItemId Id { get; protected set; }
        public MimeContent MimeContent { get; set; }

        public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value) => _extendedProperties[extendedPropertyDefinition.Name] = value;

        public void Delete(DeleteMode deleteMode) => Service.Call("DeleteItem", new JObject { ["ItemId"] = Id.ToString(), ["DeleteType"] = deleteMode.ToString() });

        public Item Move(FolderId destinationFolderId)
        {
            var answer = Service.Call("MoveItem", new JObject { ["ItemId"] = Id.ToString(), ["ToFolderId"] = destinationFolderId.ToString() });
            return new EmailMessage(Service) { Id = new ItemId((string)answer["Id"]) };
        }

        protected void Create(FolderId parentFolderId)
        {
            var answer = Service.Call("CreateItem", new JObject
            {
                ["ParentFolderId"] = parentFolderId?.ToString(),
                ["MimeContent"] = MimeContent == null ? null : Convert.ToBase64String(MimeContent.Content),
                ["ExtendedProperties"] = JObject.FromObject(_extendedProperties),
            });
            Id = new ItemId((string)answer["Id"]);
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service) { }

        public static EmailMessage Bind(ExchangeService service, ItemId id) => Bind(service, id, new PropertySet());

        public static EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            var withMime = propertySet.Properties.Contains(ItemSchema.MimeContent);
            var answer = service.Call("GetItem", new JObject { ["ItemId"] = id.ToString(), ["MimeContent"] = withMime });
            return new EmailMessage(service)
            {
                Id = new ItemId((string)answer["Id"]),
                MimeContent = withMime ? new MimeContent("UTF-8", Convert.FromBase64String((string)answer["MimeContent"])) : null,
            };
        }

        /// <summary>Saves a new message into the Drafts folder.</summary>
        public void Save() => Create(null);

        public void Save(FolderId parentFolderId) => Create(parentFolderId);
    }
}
