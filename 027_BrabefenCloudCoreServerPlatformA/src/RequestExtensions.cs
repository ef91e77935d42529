/*
 * Adds storage headers to an IRequest and returns the same request for chaining; Authorization
 * signs using the account name taken from the URI.
 */
using System;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    internal static class RequestExtensions
    {
        private const string X_MS_VERSION = "2015-12-11";

        public static IRequest Authorization(this IRequest request, string accessToken)
        {
            var uri = request.Uri;
            var account = StorageAccount.Name(uri);
            // C# runs the date and version Header calls before computing the AuthHeader argument,
            // so the signature is computed after both headers are set.
            request.Header("x-ms-date", DateTime.UtcNow.ToString("r"))
                   .Header("x-ms-version", X_MS_VERSION)
                   .Header("Authorization", AzureTokenHelper.AuthHeader(request, accessToken, account));
            return request;
        }

        public static IRequest Metadata(this IRequest request, IDictionary<string, string> metadata)
        {
            foreach (var key in metadata.Keys)
            {
                request.Header(string.Format("x-ms-meta-{0}", key), Uri.EscapeDataString(metadata[key]));
            }
            return request;
        }
    }
}
