/*
 * Shared OAuth 2.0 plumbing for cloud platforms: it builds the authorization redirect URL,
 * exchanges an authorization code for tokens, and refreshes an access token using a stored refresh
 * token. Token endpoints and client credentials come from an issuer record, which refresh looks up
 * by id and the other paths receive from the caller. Code exchange posts a form with HttpClient,
 * while refresh writes the form by hand over HttpWebRequest and saves the updated connection
 * through the connection repository. A JSON error field aborts with an exception before any
 * connection field changes; otherwise SetTokenFromResponse or AccessTokenFromJson copies token,
 * expiry and optional refresh token onto the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

using Newtonsoft.Json;

using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Platform.Contracts;
using Brabefen.Cloud.Platform.Kernel;

namespace Brabefen.Cloud.Core.Server.Utilities.ExternalOAuthClient
{
    public abstract partial class PlatformBase : IPlatform
    {
        #region Protected Members

        /// <summary>
        /// For logging instances and unhandled errors.
        /// </summary>
        protected ITraceEventProvider _logger;
        
        /// <summary>
        /// For store & retrieval of Connection instances (via the issuer).
        /// </summary>
        protected ICloudConnectionIssuerRepository _connectionIssuerManager;
        
        /// <summary>
        /// For saving updated Connection when attempting Access token refresh.
        /// </summary>
        protected ICloudConnectionRepository _connectionManager;

        #endregion Protected Members

        #region Public Interface

        /// <summary>
        /// Provide a means to get the recommended parallelism for each Platform.
        /// This allows each platform to provide a different value if they want to.
        /// </summary>
        private ParallelOptions _parallelOptions = new PlatformParallelOptions(8);

        /// <summary>
        /// Starts as PlatformParallelOptions(8), so callers get at most eight concurrent tasks
        /// through its limited scheduler unless a subclass assigns another value.
        /// </summary>
        public virtual ParallelOptions RecommendedParallelOptions
        {
            get { return _parallelOptions; }
            protected set
            {
                // A null assignment is ignored, so the getter never returns null and callers can
                // read TaskScheduler without a check.
                if (value != null)
                {
                    _parallelOptions = value;
                }
            }
        }

        /// <summary>
        /// Returns wether this platform can be modified by more than one task at a time.
        /// </summary>
        public virtual bool IsThreadSafe
        {
            get
            {
                return true;
            }
        }

        #endregion Public Interface

        #region Constructor

        /// <summary>
        /// Both repositories come from the same factory call, so the object it returns must
        /// implement both the connection and the issuer repository interfaces.
        /// </summary>
        protected PlatformBase(ICoreServiceFactory factory)
            : this(factory.GetTraceEventProvider("PlatformComponent"), factory.GetConnectionManager(), factory.GetConnectionManager())
        {
        }

        protected PlatformBase(ITraceEventProvider logger, ICloudConnectionRepository connectionManager, ICloudConnectionIssuerRepository connectionIssuerManager)
        {
            // Only the logger and the issuer repository are checked; the connection repository is
            // stored as given and is used when a refresh saves its result.
            Guard.ArgumentNotNull(logger, "logger");
            Guard.ArgumentNotNull(connectionIssuerManager, "connectionIssuerManager");

            _logger = logger;
            _connectionIssuerManager = connectionIssuerManager;
            _connectionManager = connectionManager;
        }

        #endregion Constructor

        #region IPlatform Implementation

        /// <summary>
        /// This platform class uses the ConnectionIssuer to store the necessary URI endpoints
        /// plus OAuth info to perform the refresh/update.
        /// </summary>
        protected virtual async Task<ICloudConnection> RefreshAccessTokenImplAsync(ICloudConnection currentConnection)
        {
            ICloudConnectionIssuer issuer = _connectionIssuerManager.FindIssuerById(currentConnection.Issuer);

            // TokenUri may hold a {0} placeholder filled with the connection's resource URI, e.g.
            // a template ending in {0}/token with ResourceUri tenant1 ends in tenant1/token;
            // without a placeholder the URI is used unchanged.
            var tokenRefreshUri = String.Format(issuer.TokenUri, currentConnection.ResourceUri);
            String refreshResponse = String.Empty;

            var postData = new StringBuilder();
            postData.Append("grant_type=refresh_token");
            // The stored refresh token is decrypted first; DecryptMessage returns values without
            // the ENC: prefix unchanged, so plain tokens written by SetTokenFromResponse also work
            // here.
            postData.AppendFormat("&refresh_token={0}", Uri.EscapeDataString(Brabefen.Cloud.Core.Utilities.ExternalOAuth.Security.DecryptMessage(currentConnection.RefreshToken)));
            postData.AppendFormat("&client_id={0}", Uri.EscapeDataString(issuer.RegisteredClientId));
            postData.AppendFormat("&client_secret={0}", Uri.EscapeDataString(issuer.RegisteredClientSecret));

            // Every value above is percent-escaped, so the body is pure ASCII and its UTF-8 byte
            // count equals its character count; that equality lets one number serve as
            // ContentLength and as the count of characters written below.
            int encodedPostDataSize = Encoding.UTF8.GetByteCount(postData.ToString());

            HttpWebRequest request = WebRequest.Create(tokenRefreshUri) as HttpWebRequest;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = encodedPostDataSize;

            using (StreamWriter sw = new StreamWriter(request.GetRequestStream()))
            {
                // The UTF-8 encoding is added by default to the stream.
                sw.Write(postData.ToString().ToCharArray(), 0, encodedPostDataSize);
                sw.Close();
            }

            // HTTP error statuses still yield a response here, so a JSON error body is read and
            // reported below instead of surfacing as a WebException.
            using (WebResponse response = await GetResponseOrErrorAsync(request))
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    refreshResponse = reader.ReadToEnd();
                }
            }

            // A non-empty error field becomes a PlatformException carrying the error and its
            // description, so the connection is neither changed nor saved.
            var tokenResponse = JsonConvert.DeserializeObject<Brabefen.Cloud.Platform.Kernel.OAuthResponse>(refreshResponse);
            if (!String.IsNullOrEmpty(tokenResponse.Error))
            {
                string exceptionMessage = String.Format("Token Response Error: {0} Detail: {1}", tokenResponse.Error, tokenResponse.ErrorDescription);
                throw new PlatformException(exceptionMessage);
            }

            SetTokenFromResponse(currentConnection, tokenResponse);
            _connectionManager.UpdateConnection(currentConnection);

            return currentConnection;
        }

        /// <summary>
        /// Turns a WebException that carries an HTTP response into that response, so 4xx and 5xx
        /// bodies reach the caller; failures with no response, such as connection errors, are
        /// rethrown unchanged.
        /// </summary>
        private static async Task<WebResponse> GetResponseOrErrorAsync(HttpWebRequest request)
        {
            try
            {
                return await request.GetResponseAsync();
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                {
                    throw;
                }
                return ex.Response;
            }
        }

        private static void SetTokenFromResponse(ICloudConnection currentConnection, OAuthResponse tokenResponse)
        {
            // Refresh responses may omit a new refresh token, so the existing one is kept unless a
            // non-empty value arrives.
            if (!String.IsNullOrEmpty(tokenResponse.RefreshToken))
            {
                currentConnection.RefreshToken = tokenResponse.RefreshToken;
            }

            // Without expires_in the token is treated as non-expiring through a fixed far-future
            // date; otherwise its seconds are added to the current UTC time, e.g. 3600 gives one
            // hour from now, and a non-numeric value makes Double.Parse throw.
            DateTime minDate = new DateTime(2099, 1, 1, 0, 0, 0);
            if (!String.IsNullOrEmpty(tokenResponse.ExpiresIn))
            {
                minDate = DateTime.UtcNow.AddSeconds(Double.Parse(tokenResponse.ExpiresIn.ToString()));
            }

            currentConnection.AccessToken = tokenResponse.AccessToken;
            currentConnection.ExpiryDate = minDate;

            // A non-empty instance URL replaces the resource URI, which later refreshes format
            // into the token URI.
            if (!String.IsNullOrEmpty(tokenResponse.InstanceUrl))
            {
                currentConnection.ResourceUri = tokenResponse.InstanceUrl;
            }
        }

        #endregion IPlatform Implementation

        /// <summary>
        /// Builds the browser redirect for the authorization step: the issuer's AuthorizeUri
        /// formatted with resourceUri as {0}, then response_type=code, client id, state, redirect
        /// URI and scope.
        /// </summary>
        public virtual string BuildOAuthRequestUri(ICloudConnectionIssuer issuer, string state, string scope = null, string resourceUri = null)
        {
            StringBuilder bldr = new StringBuilder(String.Format(issuer.AuthorizeUri, resourceUri));

            // Chooses ? or & by whether the template already has a query, e.g. a template ending
            // in /authorize?prompt=login gets &response_type=code appended.
            bldr.AppendFormat(
                issuer.AuthorizeUri.Contains('?') ? "&response_type=code" : "?response_type=code");
            bldr.AppendFormat("&client_id={0}", issuer.RegisteredClientId);
            bldr.AppendFormat("&state={0}", UrlEncodeToUpper(state));
            bldr.AppendFormat("&redirect_uri={0}", UrlEncodeToUpper(issuer.RegisteredRedirectUri));

            // An explicit non-empty scope replaces the issuer default; if both are empty the scope
            // parameter is left out entirely.
            var theScope = issuer.DefaultTokenScope;
            if (!String.IsNullOrEmpty(scope))
            {
                theScope = scope;
            }

            if (!string.IsNullOrEmpty(theScope))
            {
                bldr.AppendFormat("&scope={0}", UrlEncodeToUpper(theScope));
            }

            return bldr.ToString();
        }

        /// <summary>
        /// Get the access token for the connect by using the supplied issuer and the necessary OAuth 2.0 parameters.
        /// If the connection is not yet assigned, then the platform provides that assignment, based on the inputs.
        /// </summary>
        public virtual async Task<ICloudConnection> ClaimAccessToken(ICloudConnectionIssuer issuer, string authCode, string resourceUri = null, ICloudConnection currentConnection = null)
        {
            // Exchanges an authorization code for tokens; the redirect URI sent here and the one
            // in BuildOAuthRequestUri both come from the same issuer field, as the OAuth code
            // exchange requires them to match.
            var tokenUri = String.Format(issuer.TokenUri, resourceUri);
            var parameters = new List<KeyValuePair<string, string>>() {
                new KeyValuePair<string, string>("grant_type", "authorization_code"),
                new KeyValuePair<string, string>("code", authCode),
                new KeyValuePair<string, string>("client_id", issuer.RegisteredClientId),
                new KeyValuePair<string, string>("client_secret", issuer.RegisteredClientSecret),
                new KeyValuePair<string, string>("redirect_uri", issuer.RegisteredRedirectUri),
            };
            String json;
            using (var client = new HttpClient())
            using (var formContent = new FormUrlEncodedContent(parameters))
            {
                // The status code is not checked; the body is parsed as JSON either way, and
                // provider errors are detected by the error field below.
                json = await (await client.PostAsync(tokenUri, formContent).ConfigureAwait(false)).Content.ReadAsStringAsync().ConfigureAwait(false);
            }

            var tokenResponse = JsonConvert.DeserializeObject<Brabefen.Cloud.Platform.Kernel.OAuthResponse>(json);
            if (!String.IsNullOrEmpty(tokenResponse.Error))
            {
                string exceptionMessage = String.Format("Token Response Error: {0} Detail: {1}", tokenResponse.Error, tokenResponse.ErrorDescription);
                throw new PlatformException(exceptionMessage);
            }
            
            // With no existing connection a new active, complete one is created with a fresh id
            // and the issuer's id and platform; an existing one is updated in place.
            if (currentConnection == null)
            {
                currentConnection = new Brabefen.Cloud.Platform.Kernel.CloudConnection()
                {
                    Id = Guid.NewGuid(),
                    Issuer = issuer.Id,
                    Inactive = false,
                    Incomplete = false,
                    Platform = (PlatformType)issuer.Platform,
                };
            }

            // Unlike the refresh path, nothing is saved here; the caller receives the connection
            // and decides whether to persist it.
            SetTokenFromResponse(currentConnection, tokenResponse);
            return currentConnection;
        }

        /// <summary>
        /// Convert the letters in the url encoding into upper-case characters,
        /// e.g., "ABCD://EFG" might take form in "ABCD%3A%2F%2FEFG".
        /// </summary>
        protected string UrlEncodeToUpper(string url)
        {
            // Escapes the value, then uppercases the two hex digits after each %, e.g. a lowercase
            // %2f becomes %2F; stopping two characters before the end is enough because every
            // escape has two digits after its %.
            char[] chars = Uri.EscapeDataString(url).ToCharArray();

            for (int i = 0; i < chars.Length - 2; i++)
            {
                if (chars[i] == '%')
                {
                    chars[i + 1] = char.ToUpper(chars[i + 1]);
                    chars[i + 2] = char.ToUpper(chars[i + 2]);
                }
            }

            return new string(chars).Replace("+", "%20");
        }

        /// <summary>
        /// Alternative code exchange for subclasses: it posts to TokenUri without formatting it and
        /// parses the reply through AccessTokenFromJson, which reports provider errors as
        /// InvalidDataException rather than PlatformException.
        /// </summary>
        protected async Task<ICloudConnection> ClaimOAuthAccessToken(ICloudConnectionIssuer issuer, string code, string resourceUri, ICloudConnection currentConnection)
        {
            var tokenUri = issuer.TokenUri;

            var parameters = new List<KeyValuePair<string, string>>() {
                new KeyValuePair<string, string>("grant_type", "authorization_code"),
                new KeyValuePair<string, string>("code", code),
                new KeyValuePair<string, string>("client_id", issuer.RegisteredClientId),
                new KeyValuePair<string, string>("client_secret", issuer.RegisteredClientSecret),
                new KeyValuePair<string, string>("redirect_uri", issuer.RegisteredRedirectUri),
            };

            String json;
            using (var client = new HttpClient())
            using (var formContent = new FormUrlEncodedContent(parameters))
            {
                json = await (await client.PostAsync(tokenUri, formContent).ConfigureAwait(false)).Content.ReadAsStringAsync().ConfigureAwait(false);
            }

            var tmpconn = AccessTokenFromJson(json, issuer);

            // A new connection is taken whole from the parsed reply; an existing one keeps its id
            // and platform, receives the tokens, expiry and issuer id, and keeps its refresh token
            // when the reply's is blank.
            if (currentConnection == null)
            {
                currentConnection = tmpconn;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(tmpconn.RefreshToken))
                {
                    currentConnection.RefreshToken = tmpconn.RefreshToken;
                }

                currentConnection.AccessToken = tmpconn.AccessToken;
                currentConnection.ExpiryDate = tmpconn.ExpiryDate;
                currentConnection.Issuer = issuer.Id;
            }

            return currentConnection;
        }

        /// <summary>
        /// We get to the ending of many of the shared Platform override methods the same way. Take the string,
        /// digest it, and return the contructed CloudConnection.
        /// </summary>
        protected ICloudConnection AccessTokenFromJson(string json, ICloudConnectionIssuer issuer)
        {
            // Parses the reply into a string-keyed dictionary; only error, error_description,
            // expires_in, refresh_token and access_token are read from it.
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> resObj = serializer.Deserialize<Dictionary<string, object>>(json);

            if (resObj.ContainsKey("error"))
            {
                string exceptionMessage = String.Format("Token Response Error: {0} Detail: {1}",
                    resObj["error"],
                    resObj.ContainsKey("error_description") ? resObj["error_description"] : string.Empty);
                
                throw new InvalidDataException(exceptionMessage);
            }

            ICloudConnection cn = new Brabefen.Cloud.Platform.Kernel.CloudConnection();

            // Same far-future default as SetTokenFromResponse when expires_in is absent, but
            // int.Parse is used here, so a fractional value throws.
            var expiryDate = new DateTime(2099, 1, 1, 0, 0, 0);
            if (resObj.ContainsKey("expires_in"))
            {
                expiryDate = DateTime.UtcNow.Add(TimeSpan.FromSeconds(int.Parse(resObj["expires_in"].ToString())));
            }

            var refreshToken = (resObj.ContainsKey("refresh_token") ? resObj["refresh_token"].ToString() : string.Empty);
            // access_token is read without a key check, so a reply lacking it throws
            // KeyNotFoundException.
            cn.AccessToken = resObj["access_token"].ToString();
            cn.RefreshToken = refreshToken;
            cn.ExpiryDate = expiryDate;
            cn.Issuer = issuer.Id;
            cn.Id = Guid.NewGuid();
            cn.Platform = issuer.Platform;

            return cn;
        }
    }
}
