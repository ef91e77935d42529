/*
 * A CSOM request executor that buffers the request body in memory and sends it through a retry
 * policy, so a failed POST can be rebuilt and sent again. CSOM first calls GetRequestStream and
 * writes the body into a MemoryStream. Execute then runs SendRequest under the policy. Because an
 * HttpWebRequest can be sent only once, every attempt after the first clones the request and
 * resends the buffered bytes. Retry handlers mark 429 and 503 responses as throttled and certain
 * protocol errors as transient. GetResponseStream reads the response under the same policy and
 * then closes the buffered body.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Client.Streams;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Platform.SharePoint.Common
{
    internal class MxWebRequestExecutor : WebRequestExecutor
    {
        /// <summary>
        /// One policy per executor, with its event handlers attached in the constructor.
        /// </summary>
        private IRetryPolicy _retry;
        /// <summary>
        /// Holds the buffered request body. It stays null until GetRequestStream is called, and
        /// SendRequest then sends no body.
        /// </summary>
        private NonClosingStreamWrapper _requestPayload;
        private HttpWebRequest m_webRequest;

        /// <summary>
        /// Stays null until Execute has run, and the response properties throw
        /// InvalidOperationException while it is null.
        /// </summary>
        private HttpWebResponse m_webResponse;
        private ClientRuntimeContext m_context;
        /// <summary>
        /// Ensures credentials are applied to the first request only once, however many times
        /// GetRequestStream is called.
        /// </summary>
        private bool m_setupCredential;
        /// <summary>
        /// Set after the first send, so that each later SendRequest builds a fresh clone instead of
        /// reusing a request already sent.
        /// </summary>
        private bool m_requestSent;

        public override HttpWebRequest WebRequest { get { return m_webRequest; } }

        public override string RequestContentType
        {
            get { return m_webRequest.ContentType; }
            set { m_webRequest.ContentType = value; }
        }

        public override string RequestMethod
        {
            get { return m_webRequest.Method; }
            set { m_webRequest.Method = value; }
        }

        public override bool RequestKeepAlive
        {
            get { return m_webRequest.KeepAlive; }
            set { m_webRequest.KeepAlive = value; }
        }

        public override WebHeaderCollection RequestHeaders { get { return m_webRequest.Headers; } }

        public override HttpStatusCode StatusCode
        {
            get
            {
                if (m_webResponse == null)
                    throw new InvalidOperationException();

                return m_webResponse.StatusCode;
            }
        }

        public override string ResponseContentType
        {
            get
            {
                if (m_webResponse == null)
                    throw new InvalidOperationException();

                return m_webResponse.ContentType;
            }
        }

        public override WebHeaderCollection ResponseHeaders
        {
            get
            {
                if (m_webResponse == null)
                    throw new InvalidOperationException();

                return m_webResponse.Headers;
            }
        }


        /// <summary>
        /// The request starts as a POST that uses the context's timeout. CSOM may change the method
        /// and other settings later through the overridden properties.
        /// </summary>
        public MxWebRequestExecutor(IRetryFactory retryFactory, ClientRuntimeContext context, string requestUrl)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            if (string.IsNullOrEmpty(requestUrl))
                throw new ArgumentNullException("requestUrl");
            Guard.ArgumentNotNull(retryFactory, nameof(retryFactory));

            m_context = context;
            m_webRequest = (HttpWebRequest)(System.Net.WebRequest.Create(requestUrl));
            m_webRequest.Timeout = context.RequestTimeout;
            m_webRequest.Method = "POST";

            _retry = retryFactory.GetRetryPolicy("OneDriveWebRequestExecutor");

            _retry.OnIsTransient += _retry_OnIsTransient;
            _retry.OnBeforeRetry += _retry_OnBeforeRetry;
            _retry.OnIsThrottled += _retry_OnIsThrottled;
        }

        /// <summary>
        /// Counts only a WebException that carries an HTTP response with status 429 or 503 as
        /// throttled. Any other status leaves e.Result as it was, and an exception that is not a
        /// WebException sets it to false.
        /// </summary>
        private void _retry_OnIsThrottled(object sender, OnIsThrottledEventArgs e)
        {
            var webEx = e.Exception as WebException;
            if (webEx == null)
            {
                e.Result = false;
                return;
            }

            var httpResponse = webEx.Response as HttpWebResponse;
            if (httpResponse != null)
            {
                if (httpResponse.StatusCode == (HttpStatusCode)429
                    || httpResponse.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    e.Result = true;
                }
            }
        }

        private void _retry_OnIsTransient(object sender, OnIsTransientEventArgs e)
        {
            //It gets a little confusing here.  Event-wise, the retry policy is managing state and determining 
            //whether or not its rethrown exception is thrown out or cached.  This in-line exception parsing
            //addresses the way the CSOM client request executor manages the retries.
            e.Result = e.Result || RequiresRetry(e.Exception as WebException);
        }

        /// <summary>
        /// Rewraps the same buffer and rewinds it to position 0 before the next attempt, so reading
        /// through the wrapper restarts at the first byte.
        /// </summary>
        private Task _retry_OnBeforeRetry(object sender, OnBeforeRetryEventArgs args)
        {
            _requestPayload = new NonClosingStreamWrapper(_requestPayload.BaseStream);

            if (_requestPayload.CanSeek)
            {
                _requestPayload.Seek(0, System.IO.SeekOrigin.Begin);
            }
            return Task.FromResult(0);
        }

        /// <summary>
        /// Each call replaces the buffer with an empty MemoryStream, so only what is written after
        /// the latest call is sent.
        /// </summary>
        public override Stream GetRequestStream()
        {
            if (!m_setupCredential)
            {
                ClientRuntimeContext.SetupRequestCredential(m_context, m_webRequest);
                m_setupCredential = true;
            }

            _requestPayload = new NonClosingStreamWrapper(new MemoryStream());

            return _requestPayload;
        }

        /// <summary>
        /// If a WebException escapes every retry, its response is kept, so CSOM can still read the
        /// error status and body. When the exception carries no response, m_webResponse becomes
        /// null and the response accessors throw. Other exception types propagate.
        /// </summary>
        public override void Execute()
        {
            try
            {
                _retry.Execute(() =>
                    m_webResponse = SendRequest());
            }
            catch (WebException ex)
            {
                m_webResponse = (HttpWebResponse)ex.Response;
            }
        }

        /// <summary>
        /// On a retry, the request is cloned with the same URI and credentials are applied again.
        /// Headers such as Authorization are copied across because CopyHttpWebRequestHeaders does
        /// not exclude them. ToArray copies the whole buffer whatever its position, so every
        /// attempt sends the same bytes.
        /// </summary>
        private HttpWebResponse SendRequest()
        {
            if (m_requestSent)
            {
                HttpWebRequest newWebRequest = CloneHttpWebRequest(m_webRequest, m_webRequest.RequestUri);
                ClientRuntimeContext.SetupRequestCredential(m_context, newWebRequest);
                m_webRequest = newWebRequest;
            }
            m_requestSent = true;

            if (_requestPayload != null)
            {
                byte[] body = ((MemoryStream)_requestPayload.BaseStream).ToArray();
                using (Stream requestStream = m_webRequest.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }
            }

            return (HttpWebResponse)m_webRequest.GetResponse();
        }

        /// <summary>
        /// The finally block closes the buffered request body whether or not reading succeeds, so
        /// the payload cannot be resent after this call.
        /// </summary>
        public override Stream GetResponseStream()
        {
            if (m_webResponse == null)
                throw new InvalidOperationException();

            try
            {
                Stream responseStream = null;
                _retry.Execute(() =>
                    responseStream = m_webResponse.GetResponseStream()
                );
                return responseStream;
            }
            finally
            {
                _requestPayload.BaseStream.Close();
            }
        }

        /// <summary>
        /// Closes only the response; the request buffer is closed in GetResponseStream.
        /// </summary>
        public override void Dispose()
        {
            if (m_webResponse != null)
                m_webResponse.Close();
        }

        /// <summary>
        /// Builds a new request to the given URI from the original's general properties, its
        /// HTTP-specific properties and its non-restricted headers, in that order.
        /// </summary>
        private HttpWebRequest CloneHttpWebRequest(HttpWebRequest originalHttpWebRequest, Uri newUri)
        {
            HttpWebRequest newWebRequest = System.Net.WebRequest.Create(newUri) as HttpWebRequest;

            CopyWebRequestProperties(originalHttpWebRequest, newWebRequest);
            CopyHttpWebRequestProperties(originalHttpWebRequest, newWebRequest);
            CopyHttpWebRequestHeaders(originalHttpWebRequest, newWebRequest);

            return newWebRequest;
        }

        private void CopyWebRequestProperties(WebRequest originalWebRequest, WebRequest newWebRequest)
        {
            newWebRequest.AuthenticationLevel = originalWebRequest.AuthenticationLevel;
            newWebRequest.CachePolicy = originalWebRequest.CachePolicy; // not copying cache policy should result in the cached session token not getting read
            newWebRequest.ConnectionGroupName = originalWebRequest.ConnectionGroupName;
            newWebRequest.ContentType = originalWebRequest.ContentType;
            newWebRequest.Credentials = originalWebRequest.Credentials;
            newWebRequest.ImpersonationLevel = originalWebRequest.ImpersonationLevel;
            newWebRequest.Method = originalWebRequest.Method;
            newWebRequest.PreAuthenticate = originalWebRequest.PreAuthenticate;
            newWebRequest.Proxy = originalWebRequest.Proxy;
            newWebRequest.Timeout = originalWebRequest.Timeout;
            newWebRequest.UseDefaultCredentials = originalWebRequest.UseDefaultCredentials;
            // The ContentLength setter rejects negative values, and an unset length reads as -1,
            // so the value is copied only when a length was actually set.
            if (originalWebRequest.ContentLength > 0L)
            {
                newWebRequest.ContentLength = originalWebRequest.ContentLength;
            }
        }

        private void CopyWebRequestHeaders(WebRequest originalWebRequest, WebRequest newWebRequest)
        {
            foreach (string header in originalWebRequest.Headers.AllKeys)
            {
                newWebRequest.Headers[header] = originalWebRequest.Headers[header];
            }
        }

        private void CopyHttpWebRequestProperties(HttpWebRequest originalHttpWebRequest, HttpWebRequest newHttpWebRequest)
        {
            newHttpWebRequest.Accept = originalHttpWebRequest.Accept;
            newHttpWebRequest.AllowAutoRedirect = originalHttpWebRequest.AllowAutoRedirect;
            newHttpWebRequest.AllowWriteStreamBuffering = originalHttpWebRequest.AllowWriteStreamBuffering;
            newHttpWebRequest.AutomaticDecompression = originalHttpWebRequest.AutomaticDecompression;
            newHttpWebRequest.ClientCertificates = originalHttpWebRequest.ClientCertificates;
            // SendChunked is copied before TransferEncoding because HttpWebRequest rejects a
            // TransferEncoding while SendChunked is false.
            newHttpWebRequest.SendChunked = originalHttpWebRequest.SendChunked;
            newHttpWebRequest.TransferEncoding = originalHttpWebRequest.TransferEncoding;

            newHttpWebRequest.Connection = originalHttpWebRequest.Connection;
            newHttpWebRequest.ContentType = originalHttpWebRequest.ContentType;
            newHttpWebRequest.ContinueDelegate = originalHttpWebRequest.ContinueDelegate;
            newHttpWebRequest.CookieContainer = originalHttpWebRequest.CookieContainer;
            newHttpWebRequest.Date = originalHttpWebRequest.Date;
            newHttpWebRequest.Expect = originalHttpWebRequest.Expect;
            newHttpWebRequest.Host = originalHttpWebRequest.Host;
            newHttpWebRequest.IfModifiedSince = originalHttpWebRequest.IfModifiedSince;
            newHttpWebRequest.KeepAlive = originalHttpWebRequest.KeepAlive;
            newHttpWebRequest.MaximumAutomaticRedirections = originalHttpWebRequest.MaximumAutomaticRedirections;
            newHttpWebRequest.MaximumResponseHeadersLength = originalHttpWebRequest.MaximumResponseHeadersLength;
            newHttpWebRequest.MediaType = originalHttpWebRequest.MediaType;
            newHttpWebRequest.Pipelined = originalHttpWebRequest.Pipelined;
            newHttpWebRequest.ProtocolVersion = originalHttpWebRequest.ProtocolVersion;
            newHttpWebRequest.ReadWriteTimeout = originalHttpWebRequest.ReadWriteTimeout;
            newHttpWebRequest.Referer = originalHttpWebRequest.Referer;
            newHttpWebRequest.Timeout = originalHttpWebRequest.Timeout;
            newHttpWebRequest.UnsafeAuthenticatedConnectionSharing = originalHttpWebRequest.UnsafeAuthenticatedConnectionSharing;
            newHttpWebRequest.UserAgent = originalHttpWebRequest.UserAgent;
        }

        /// <summary>
        /// The listed headers are restricted: writing them through the Headers indexer throws
        /// ArgumentException, so they are skipped. Most of them are carried over by the property
        /// copies instead. Every other header, including Authorization and custom headers, is
        /// copied verbatim.
        /// </summary>
        private void CopyHttpWebRequestHeaders(HttpWebRequest originalHttpWebRequest, HttpWebRequest newHttpWebRequest)
        {
            foreach (string header in originalHttpWebRequest.Headers.AllKeys)
            {
                switch (header.ToLower(CultureInfo.InvariantCulture))
                {
                    case "accept":
                    case "connection":
                    case "content-length":
                    case "content-type":
                    case "date":
                    case "expect":
                    case "host":
                    case "if-modified-since":
                    case "range":
                    case "referer":
                    case "transfer-encoding":
                    case "user-agent":
                    case "proxy-connection":
                        break;
                    default:
                        newHttpWebRequest.Headers[header] = originalHttpWebRequest.Headers[header];
                        break;
                }
            }
        }

        /// <summary>
        /// Status codes 504, 408, 500, 503 and 400 are treated as transient by RequiresRetry.
        /// </summary>
        private static readonly List<HttpStatusCode> retryCodes = new List<HttpStatusCode>() { HttpStatusCode.GatewayTimeout, HttpStatusCode.RequestTimeout, HttpStatusCode.InternalServerError,
                                                                                           HttpStatusCode.ServiceUnavailable, HttpStatusCode.BadRequest };


        /// <summary>
        /// Determines whether or not the incoming WebException exception is valid for a retry operation.
        /// </summary>
        /// <param name="ex">An exception object</param>
        /// <returns>If the WebException requires a retry, it returns true.  Otherwise, it returns false.</returns>
        private static bool RequiresRetry(WebException ex)
        {
            // we only fiddle with WebExceptions from calls
            if (ex == null)
                return false;

            // we don't listen to random webexceptions. We only fiddle with protocol exceptions.
            if (ex.Status != WebExceptionStatus.ProtocolError)
                return false;

            // only need to look at the exact type of protocol error exception
            HttpStatusCode statCode = ((HttpWebResponse)ex.Response).StatusCode;
            // For example, a protocol error with status 503 returns true here. A 429 returns false
            // here, but is still caught by the throttling handler.
            if (retryCodes.Contains(statCode))
                return true;

            // default return flags this exception as something we don't want to retry
            return false;
        }
    }
}
