using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Web.Extensions
{
    public static class ResponseExtensions
    {
        /// <summary>Maps the JSON body of a successful response into its ResponseObject with the given mapper.</summary>
        public static IResponse<T> ParseResults<T>(this IResponse<T> response, IMapper<JsonString, T> mapper) where T : class
        {
            if (response != null && response.Status == ResponseStatus.Success)
                response.ResponseObject = mapper.MapFrom(new JsonString(response.ContentString));
            return response;
        }
    }
}
