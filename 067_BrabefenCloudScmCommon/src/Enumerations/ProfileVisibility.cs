/*
 * Visibility levels 1 and 2; the entities here store visibility as int? instead.
 */
namespace Brabefen.Cloud.Scm.Common.Enumerations
{
    public enum ProfileVisibility 
    {
        Private = 1,

        Internal = 2
    }
}
