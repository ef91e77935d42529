/*
 * Lists three retry policy choices, one of them named N.
 */
namespace Brabefen.StorageCommon
{
    public enum SPRetryPolicy
    {
        None,
        Exponential,
        N
    }
}
