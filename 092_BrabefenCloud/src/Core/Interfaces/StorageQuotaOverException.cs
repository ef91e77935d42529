/*
 * Conflict that carries no message and is identified by its type alone.
 */
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class StorageQuotaOverException : CloudConfictException
    {
        public StorageQuotaOverException() : base() { }
    }
}
