/*
 * Lists response completion modes; ResponseContentRead has the same value as BodyRead.
 */
namespace Brabefen.Cloud.Client
{
    public enum ResponseCompletionOption
    {
        HeadersRead,
        BodyRead,
        ResponseContentRead = BodyRead
    }
}
