using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Platform.Contracts
{
    /// <summary>A retry policy whose exhausted and compensation failures are platform exceptions.</summary>
    public interface IPlatfromRetryPolicy : IRetryPolicy
    {
    }
}
