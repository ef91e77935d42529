/*
 * Saves a queued file on hierarchical storage together with its retention info; the storage
 * provider is passed in on each call instead of being held by the service.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Models;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.Common
{
    public interface IHierarchicalStorageService
    {
        Task SaveFileOnHierarchicalStorageAsync(IFileStorageProvider storageProvider, FileQueueInfo fileQueueInfo, FileRetentionInfo fileRetentionInfo);
    }
}
