/*
 * Stores and loads entries within one scope. The service gets a new repository for the current
 * tenant on each call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Interfaces
{
    public interface IHierarchicalStorageRepository
    {
        Task<IHierarchicalStorage> AddAsync(IHierarchicalStorage hierarchicalStorage, CancellationToken cancellationToken);
        Task<IHierarchicalStorage> GetByIdAsync(Guid id, CancellationToken cancellationToken);
    }
}
