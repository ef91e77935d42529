/*
 * Sorts buses into layers; Unknown is zero, so any unset value defaults to it.
 */
namespace Brabefen.Cloud.Messaging
{
    public enum BusLayer
    {
        Unknown = 0,
        Application,
        Domain,
        Enterprise,
        External
    }
}
