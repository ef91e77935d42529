namespace Brabefen.Cloud.Platform.Schema
{
    public class ResourceTypeDefinition : IResourceTypeDefinition
    {
        public ResourceTypeDefinition()
        {
            // Created here so PropertyDefinitions is never null after construction; the protected
            // setter lets only derived types replace it.
            PropertyDefinitions = new PropertyDefinitionCollection();
        }

        public string Id { get; set; }
        public bool Creatable { get; set; }
        public bool IsOpenType { get; set; }
        public string ParentTypeId { get; set; }
        public string Title { get; set; }
        public string LocalName { get; set; }
        public string Description { get; set; }
        public ObjectType ObjectType { get; set; }

        public PropertyDefinitionCollection PropertyDefinitions { get; protected set; }
    }
}
