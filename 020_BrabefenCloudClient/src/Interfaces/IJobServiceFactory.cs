/*
 * Obsolete factory contract turning JobServiceClientOptions into an IJobServiceClient, which the
 * client's constructor can do directly.
 */
using System;
namespace Brabefen.Cloud.Client.Interfaces
{
    [Obsolete("Please use JobServiceClient(JobServiceClientOptions options) ctor instead")]
    public interface IJobServiceFactory
    {
        IJobServiceClient CreateClient(JobServiceClientOptions options);
    }
}
