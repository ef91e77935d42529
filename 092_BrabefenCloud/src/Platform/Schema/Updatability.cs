/*
 * When a property's value may be set: only at creation, never, or at any time.
 */
namespace Brabefen.Cloud.Platform.Schema
{
    public enum Updatability
    {
        OnCreate,
        ReadOnly,
        ReadWrite
    }
}
