using System;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Web;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    public delegate void OnAuthorizeBatchHandler(object sender, OnAuthorizeBatchEventArgs args);

    public class OnAuthorizeBatchEventArgs : EventArgs
    {
        public OnAuthorizeBatchEventArgs(BatchRequest batchRequest) { BatchRequest = batchRequest; }
        public BatchRequest BatchRequest { get; }
    }

    /// <summary>Sends the requests of a batch in one call and hands each its own answer.</summary>
    public interface IBatchRequestHandler
    {
        /// <summary>Raised before a batch is sent, so that a listener can set its requests' authorization.</summary>
        event OnAuthorizeBatchHandler OnAuthorize;
        Task ExecuteAsync(BatchRequest batch, IRetryPolicy retryPolicy);
    }
}
