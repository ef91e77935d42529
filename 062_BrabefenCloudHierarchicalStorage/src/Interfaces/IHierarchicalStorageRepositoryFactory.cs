/*
 * Builds a repository for a scope, and the service passes the current tenant.
 */
namespace Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Interfaces
{
    public interface IHierarchicalStorageRepositoryFactory
    {
        IHierarchicalStorageRepository CreateRepo(string storageScope);
    }
}
