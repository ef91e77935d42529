/*
 * States an async request passes through, from queued to its final outcome.
 */
namespace Melretro.Dorvetro.Shared.Service
{
    public enum AsyncRequestStatus
    {
        Queued,
        InProgress,
        Completed,
        Failed
    }
}
