/*
 * Produces a sanitized name for a location; the rules are left to each implementer.
 */
namespace Brabefen.Cloud.Core.Interfaces
{
    public interface ISanitize
    {
        string GetSanitizedName(ILocation location);
    }
}
