/*
 * Tells whether a property definition holds one value or many.
 */
namespace Brabefen.Cloud.Platform.Schema
{
    public enum Cardinality
    {
        Single,
        Multi
    }
}
