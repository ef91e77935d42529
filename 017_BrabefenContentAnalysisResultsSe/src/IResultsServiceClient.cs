/*
 * Defines a disposable client that asynchronously fetches a file's retention details by id and
 * takes a token so callers can cancel the request.
 */
using Brabefen.ContentAnalysis.ResultsService.Client.Contracts;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.ResultsService.Client.Contracts
{
    public interface IResultsServiceClient : IDisposable
    {
        Task<FileRetentionDto> GetRetentionInfoAsync(int fileId, CancellationToken cancellationToken);
    }
}
