/*
 * Two installable services, with fixed numeric values 5 and 6.
 */
namespace Brabefen.ContentAnalysis.CustomActions
{
    public enum Services
    {
        RedactionService = 5,
        HierarchicalStorageService = 6
    };
}
