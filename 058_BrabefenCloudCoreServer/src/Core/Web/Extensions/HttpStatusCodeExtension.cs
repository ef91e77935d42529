using System.Net;

namespace Brabefen.Cloud.Core.Web.Extensions
{
    public static class HttpStatusCodeExtension
    {
        /// <summary>Whether a platform's answer says the caller is sending too many requests (429) and should wait.</summary>
        public static bool IsThrottledStatusCode(HttpStatusCode statusCode)
        {
            return (int)statusCode == 429;
        }
    }
}
