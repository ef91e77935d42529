/*
 * Profile visibility has two values, with OwnerOnly and AllUsers as aliases of Private and
 * Internal.
 */
namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum ProfileVisibility
    {
        Private = 1,
        Internal = 2,
        OwnerOnly = Private,
        AllUsers = Internal
    }
}
