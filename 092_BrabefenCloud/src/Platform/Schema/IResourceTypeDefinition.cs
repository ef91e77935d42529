/*
 * Describes a resource type: its object kind, parent type and property definitions;
 * IPlatformSession.GetTypesAsync returns these for a location.
 */
namespace Brabefen.Cloud.Platform.Schema
{
    public interface IResourceTypeDefinition
    {
        string Id { get; }

        string Title { get; }

        bool Creatable { get; }

        string Description { get; }

        bool IsOpenType { get; }

        string LocalName { get; }

        ObjectType ObjectType { get; }

        string ParentTypeId { get; }

        PropertyDefinitionCollection PropertyDefinitions { get; }

    }
}
