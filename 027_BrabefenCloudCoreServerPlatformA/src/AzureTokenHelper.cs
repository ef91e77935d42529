/*
 * Builds Shared Key Authorization header values for storage REST requests. AuthHeader assembles a
 * string to sign from the HTTP method, a fixed sequence of standard headers, the sorted x-ms-
 * headers and the canonicalized account path and query. It signs that string with HMAC-SHA256,
 * keyed by the base64-decoded access key. AuthHeaderForTablesAPI signs a shorter string built from
 * the method, x-ms-date and the account-relative URL. A request's headers must be final before
 * either method is called, because later changes are not covered by the signature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    /// <summary>
    /// Helper class to provide the Authorization header.
    /// </summary>
    public class AzureTokenHelper
    {
        /// <summary>
        /// Returns the signed authorization header required to authenticate over REST using Shared Key.
        /// </summary>
        public static string AuthHeader(IRequest request, string accessKey, string accountName, StringBuilder loggerString = null)
        {
            var signature = string.Empty;
            var stringToSign = string.Empty;

            stringToSign = AssembleStringToSign(request, accountName);

            // Logging is optional; when a builder is passed, only the unsigned string is appended
            // to it, never the key or the signature.
            if (loggerString != null)
                loggerString.AppendLine(string.Format("AZURE_CONNECTION - String to Sign: {0}{1}", Environment.NewLine, stringToSign));

            // Convert.FromBase64String throws FormatException when the access key is not valid
            // base64.
            using (var hmac256 = new HMACSHA256(Convert.FromBase64String(accessKey)))
            {
                var unsignedBytes = Encoding.UTF8.GetBytes(stringToSign);
                signature = Convert.ToBase64String(hmac256.ComputeHash(unsignedBytes));
            }

            // The result has the form "SharedKey {account}:{base64 signature}" and is used
            // directly as the Authorization header value.
            return $"SharedKey {accountName}:{signature}";
        }

        public static string AuthHeaderForTablesAPI(IRequest request, string accessKey, string accountName, string relativeUrl)
        {
            var signature = string.Empty;
            var stringToSign = string.Empty;

            stringToSign = AssembleStringToSignForTablesAPI(request, accountName, relativeUrl);

            using (var hmac256 = new HMACSHA256(Convert.FromBase64String(accessKey)))
            {
                var unsignedBytes = Encoding.UTF8.GetBytes(stringToSign);
                signature = Convert.ToBase64String(hmac256.ComputeHash(unsignedBytes));
            }

            return $"SharedKey {accountName}:{signature}";
        }

        private static string AssembleStringToSign(IRequest request, string accountName)
        {
            var stdHeaders = ConstructStandardHeaderString(request);
            var canonicalHeaders = ConstructCanonicalizedHeaderString(request);
            var canonicalResource = ConstructCanonicalizedResourceString(request, accountName);

            // Every standard-header segment and every canonical header line already ends in a
            // newline, so the parts are joined without separators.
            string stringToSign = $"{request.Method.Method}\n" +
                                    $"{stdHeaders}" +
                                    $"{canonicalHeaders}" +
                                    $"{canonicalResource}";
            return stringToSign;
        }
        
        private static string AssembleStringToSignForTablesAPI(IRequest request, string accountName, string relativeUrl)
        {
            //To construct the CanonicalizedResource query component, 
            //append a forward slash (/) character, followed by the account name that serves as the resource for the request, 
            //followed by the absolute path to the requested resource
            var cannonicalizedResource = $"/{accountName}/{relativeUrl}";
            // Only the method, x-ms-date and resource carry content; the two empty lines stand for
            // Content-MD5 and Content-Type, which this string always leaves blank.
            return $"{request.Method}\n\n\n{request.HttpHeaders["x-ms-date"]}\n{cannonicalizedResource}";
        }

        private static string ConstructStandardHeaderString(IRequest request)
        {
            // The dictionary fixes both the set and the order of the standard headers; each value
            // is the newline written when the request lacks that header.
            var requiredHeaders = new Dictionary<string, string>
            {
                { "Content-Encoding", "\n" },
                { "Content-Language", "\n" },
                { "Content-Length", "\n" },
                { "Content-MD5", "\n" },
                { "Content-Type", "\n" },
                { "Date", "\n" },
                { "If-Modified-Since", "\n" },
                { "If-Match", "\n" },
                { "If-None-Match", "\n" },
                { "If-Unmodified-Since", "\n" },
                { "Range", "\n" }
            };

            var order = requiredHeaders.Keys.ToList();
            // Request values for matching headers (exact-case names) come first, followed by the
            // placeholder newlines. Because OrderBy is stable, grouping by name makes each present
            // header yield its value and then its newline. Example: with only Content-Length 12
            // set, the result is two newlines, then "12", then nine newlines.
            var query = request.HttpHeaders.Where(kvp => !kvp.Key.ToLower().StartsWith("x-ms-") && requiredHeaders.Keys.Contains(kvp.Key))
                                           .Concat(requiredHeaders)
                                           .OrderBy(x => order.IndexOf(x.Key))
                                           .ToLookup(kvp => kvp.Key, kvp => kvp.Value)
                                           .SelectMany(value => value);
            return String.Join("", query);
        }

        private static string ConstructCanonicalizedHeaderString(IRequest request)
        {
            // Names are lowercased before sorting; names and values are trimmed, and each header
            // is written as name:value followed by a newline, so x-ms-date comes before
            // x-ms-version.
            var cannonicalizedHeaders = request.HttpHeaders.Where(x => x.Key.ToLower().StartsWith("x-ms-"))
                                                           .Select(x => new KeyValuePair<string, string>(x.Key.ToLower(), x.Value))
                                                           .OrderBy(x => x.Key);

            var cannonicalizedHeadersString = string.Empty;
            foreach (var kvp in cannonicalizedHeaders)
            {
                cannonicalizedHeadersString += string.Format("{0}:{1}\n", kvp.Key.Trim(), kvp.Value.Trim());
            }

            return cannonicalizedHeadersString;
        }

        private static string ConstructCanonicalizedResourceString(IRequest request, string azureAccountName)
        {
            var cannonicalizedResource = string.Empty;

            // 1. Beginning with an empty string (""), append a forward slash (/), followed by the name of the account that owns the resource being accessed. 
            cannonicalizedResource += string.Format("/{0}", azureAccountName);

            // 2. Append the resource's encoded URI path, without any query parameters.
            cannonicalizedResource += request.Uri.AbsolutePath;

            //Retrieve all query parameters on the resource URI, including the comp parameter if it exists.
            var parameterMapping = request.Uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                                                  .Select(p => p.Split(new[] { '=' }, 2))
                                                  .Select(x => new KeyValuePair<string, string>(WebUtility.UrlDecode(x[0]).ToLower(), x.Length > 1 ? WebUtility.UrlDecode(x[1]) : ""))
                                                  .OrderBy(x => x.Key);

            //If the request URI addresses a component of the resource
            if (parameterMapping.Count() > 0)
            {
                // The newline before the parameters is added only when the query has at least one
                // pair, so a URI without a query ends with its path.
                cannonicalizedResource += "\n";
            }

            // Parameter names are URL-decoded, lowercased and sorted, and each pair is written on
            // its own line, with duplicates kept as separate lines. Example: account acct with
            // /c?restype=container&comp=list gives "/acct/c\ncomp:list\nrestype:container".
            cannonicalizedResource += string.Join("\n", parameterMapping.Select(x => $"{x.Key}:{x.Value}"));

            return cannonicalizedResource;
        }
    }
}
