/*
 * Values start at 1, so the default of 0 matches no member.
 */
namespace Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Enumerations
{
    public enum HierarchicalStorageType
    {
        UNC = 1,
        Azure = 2,
        Custom = 3
    }
}
