/*
 * User authentication kinds, ADAuthentication 1 and DirectAuthentication 2, so 0 matches neither.
 */
namespace Brabefen.ContentAnalysis.Common
{
    public enum UserType
    {
        ADAuthentication = 1,
        DirectAuthentication = 2
    }
}
