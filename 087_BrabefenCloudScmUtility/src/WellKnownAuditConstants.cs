/*
 * Holds string constants that name audit actions and the kinds of entity they apply to, so audit
 * records share fixed values.
 */
namespace Brabefen.Cloud.Scm.Utility
{
    public struct WellKnownAuditAction
    {
        public const string Created = "Created";
        public const string Modified = "Modified";
        public const string Added = "Added";
    }

    public struct WellKnownAuditEntity
    {
        public const string ProfileEntityName = "Profile";
        /// <summary>
        /// Has the same value as ProfileEntityName, so either constant matches the same audit
        /// entries.
        /// </summary>
        public const string Profile = "Profile";
        public const string SearchTermEntity = "SearchTerm";
        public const string RegexEntity = "Regex";
    }
}
