/*
 * Combines two sets of calls: entries are stored and fetched through repositories, and files are
 * saved or read through an encoding pipeline. All of them work on the current tenant.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Commands;

namespace Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Interfaces
{
    public interface IHierarchicalStorageService
    {
        Task<IHierarchicalStorage> AddAsync(CreateHierarchicalStorageCommand command, CancellationToken cancellationToken);
        Task<IHierarchicalStorage> GetByIdAsync(Guid id, CancellationToken cancellationToken);
        Task SaveFileAsync(string filePath, Stream stream, CancellationToken cancellationToken);
        Task<Stream> GetFileAsync(string locationId, CancellationToken cancellationToken);
    }
}
