/*
 * The kind of object a resource type definition describes.
 */
namespace Brabefen.Cloud.Platform.Schema
{
    public enum ObjectType
    {
        File,
        Container,
        Item,
        User
    }
}
