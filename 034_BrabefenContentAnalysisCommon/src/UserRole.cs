/*
 * User roles numbered from 1, so 0 matches no role.
 */
namespace Brabefen.ContentAnalysis.Common
{
    public enum UserRole
    {
        Administrator = 1,
        Analyst = 2
    }
}
