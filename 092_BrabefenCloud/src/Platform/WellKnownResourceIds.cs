/*
 * A resource id constant shared across connectors, using the same prefix as WellKnownRelations.
 */
namespace Brabefen.Cloud.Platform
{
    public static class WellKnownResourceIds
    {
        public const string ROOT_ID = "mx:root";
    }
}
