/*
 * Relation names for enumeration; CHILDREN is the default relation in IPlatformSession's enumerate
 * methods.
 */
namespace Brabefen.Cloud.Platform
{
    public static class WellKnownRelations
    {
        public const string USERS = "mx:users";
        public const string CHILDREN = "mx:children";
    }
}
