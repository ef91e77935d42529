using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Platform.Contracts
{
    /// <summary>
    /// An exception thrown to describe an issue with a response from a platform server.
    /// </summary>
    public class PlatformResponseException : PlatformException
    {
        public IResponse Response;

        public PlatformResponseException(IResponse response) : base(response.ContentString)
        {
            Response = response;
        }
    }
}
