/*
 * Describes a received response: status code, reason phrase, headers, content stream, and the
 * method and URI of the request. It is disposable, so whoever holds it is expected to dispose it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Brabefen.Cloud.Client
{
    public interface IHttpResponse : IDisposable
    {
        Stream ContentStream { get; }

        RequestMethod RequestMethod { get; }

        HttpStatusCode StatusCode { get; }

        string ReasonPhrase { get; }

        IDictionary<string, string> Headers { get; }

        Uri RequestUri { get; }
    }
}
