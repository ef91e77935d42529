using System;
using System.Text;
using Microsoft.AspNet.OData.Routing;

namespace Brabefen.Cloud.Core.OData.Extensions
{
    /// <summary>
    /// OData Path handler with additional support for escaping URL reserved characters
    /// </summary>
    public class EscapeODataPathHandler : DefaultODataPathHandler
    {
        private const string EscapedQuote = "%27";

        /// <summary>Parse the OData path URI.</summary>
        /// <param name="serviceRoot">The service root.</param>
        /// <param name="odataPath">The OData path URI string.</param>
        /// <param name="requestContainer">The DI dependency injection container for the request.</param>
        /// <returns>The <see cref="T:Microsoft.AspNet.OData.Routing.ODataPath" /> from the uri.</returns>
        public override ODataPath Parse(string serviceRoot, string odataPath, IServiceProvider requestContainer)
        {
            //Measure of safety prevent expensive parsing when path does not contain an escaped quote
            if (odataPath.Contains(EscapedQuote))
            {
                StringBuilder pathBuilder = new StringBuilder();

                //parse query string independently to preserve delimiters
                int queryIndex = odataPath.IndexOf('?');

                if (queryIndex == -1)
                {
                    EscapeSlashBackslash(odataPath, pathBuilder);
                }
                else
                {
                    //preserve querystring
                    EscapeSlashBackslash(odataPath.Substring(0, queryIndex), pathBuilder);

                    pathBuilder.Append(odataPath.Substring(queryIndex));
                }

                odataPath = pathBuilder.ToString();
            }

            return base.Parse(serviceRoot, odataPath, requestContainer);
        }

        /// <summary>
        /// Escapes the slashes backslashes.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <param name="pathBuilder">The path builder.</param>
        private void EscapeSlashBackslash(string uri, StringBuilder pathBuilder)
        {
            int startIndex = uri.IndexOf(EscapedQuote, StringComparison.OrdinalIgnoreCase);
            int endIndex = startIndex == -1 ? -1 : uri.IndexOf(EscapedQuote, (startIndex + EscapedQuote.Length), StringComparison.OrdinalIgnoreCase);

            if (startIndex == -1 || endIndex == -1)
            {
                pathBuilder.Append(uri);
                return; //no escaping necessary
            }

            //advance end index after quote
            endIndex += EscapedQuote.Length;

            //preserve all string before quote
            pathBuilder.Append(uri.Substring(0, startIndex));

            //iterate characters from opening '%27' to closing '%27' inclusive
            for (int i = startIndex; i < (endIndex); i++)
            {
                switch (uri[i])
                {
                    case '/':
                        pathBuilder.Append("%2F");
                        break;
                    case '\\':
                        pathBuilder.Append("%5C");
                        break;
                    default:
                        pathBuilder.Append(uri[i]);
                        break;
                }
            }

            //parse remaining URI to process residual quoted strings
            EscapeSlashBackslash(uri.Substring(endIndex), pathBuilder);
        }
    }
}
