/*
 * Describes an outgoing request: its target URI, method, headers, parameters and a
 * ResponseCompletionOption setting.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Client
{
    public interface IHttpRequest
    {
        IDictionary<string, string> HttpHeaders { get; }
        ResponseCompletionOption CompletionOption { get; set; }
        IList<IRequestParameter> Parameters { get; }
        RequestMethod Method { get; set; }
        Uri Uri { get; }
    }
}
