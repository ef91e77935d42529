/*
 * Handles the sign-in endpoints of an OAuth client in an OWIN pipeline. Invoke sends each request
 * through ImplementRedirectEndpoint, which returns true once it has written the response and false
 * to pass the request on. The redirect endpoint trades an authorization code for a protected
 * access ticket, signs the user in under the "Application" type and stores an application session.
 * The refresh endpoint decrypts a refresh token held in two port-suffixed cookies and trades it
 * for new tokens. Both token calls go through PostFormUrlEncodedRequest, and refresh tokens reach
 * the browser only AES-encrypted, with the key taken from the client id.
 */
using Brabefen.Cloud.Core.Identity.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler.Encoder;
using Microsoft.Owin.Security.DataHandler.Serializer;
using Microsoft.Owin.Security.DataProtection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace Brabefen.Cloud.Core.Identity.Middleware
{
	public class BrabefenAuthMiddleware<TOptions> : OwinMiddleware where TOptions : BrabefenAuthOptions
	{
		/// <summary>
		/// Base name of the encrypted refresh-token cookie, and the dictionary key
		/// EncryptRefreshToken uses for the ciphertext; the request port is appended to form the
		/// cookie name.
		/// </summary>
		private const string REFRESH_TOKEN_NAME = "heisenberg";
		/// <summary>
		/// Base name of the cookie holding the AES IV, also suffixed with the port, so port 8443
		/// gives "nonce8443".
		/// </summary>
		private const string NONCE = "nonce";

		/// <summary>
		/// Stored as the base options type; the TOptions constraint only lets callers pass any
		/// subtype.
		/// </summary>
		private readonly BrabefenAuthOptions _options;
		/// <summary>
		/// Holds the logger per asynchronous flow: Invoke sets it for each request, so concurrent
		/// requests through one middleware instance each log to their own provider instead of
		/// overwriting a shared field.
		/// </summary>
		private readonly AsyncLocal<ITraceEventProvider> _requestLogger = new AsyncLocal<ITraceEventProvider>();
		/// <summary>
		/// Reads and writes go through the AsyncLocal; code running outside a flow in which Invoke
		/// set it sees null.
		/// </summary>
		private ITraceEventProvider _logger { get { return _requestLogger.Value; } set { _requestLogger.Value = value; } }

		/// <summary>
		/// Constructor of the Middleware to injest configuration options
		/// </summary>
		/// <param name="next"></param>
		/// <param name="options">accepts BrabefenAuthOptions</param>
		public BrabefenAuthMiddleware(OwinMiddleware next, TOptions options) : base(next)
		{
			_options = options;
		}
		/// <summary>
		/// Handles the authentication endpoints or passes the request on to the next middleware
		/// </summary>
		/// <param name="context">Context provides access to underlying RequestContexts</param>
		/// <returns></returns>
		public override async Task Invoke(IOwinContext context)
		{
			// Must run first, because every later method logs through _logger, which is null until
			// it is set in this flow.
			_logger = MiddlewareLoggerHelper.GetLogger(context, "AuthMiddleware");
			_logger.TraceInfo("Invoking task");
			// true means an endpoint here has written the response or a redirect; only false lets
			// the pipeline continue.
			bool returned = await ImplementRedirectEndpoint(context);
			if (!returned)
			{
				await Next.Invoke(context); // call into OWIN anyways...
			}
		}
		/// <summary>
		/// Checks paths in a fixed order: logout, refresh, bearer token, then the redirect
		/// endpoint; any other path returns false. Exceptions thrown outside the code-exchange try
		/// blocks, such as from a bad refresh cookie or a missing state, propagate out of Invoke.
		/// </summary>
		private async Task<bool> ImplementRedirectEndpoint(IOwinContext context)
		{
			_logger.TraceInfo("Implement redirect endpoint");
			// Signs the user out of the local "Application" identity and sends the browser to the
			// authorization server's logout URI, passing this site as the return address.
			if (context.Request.Path.Equals(_options.LogoutUrlPath))
			{
				_logger.TraceInfo("Loggin out of the application");
				context.Authentication.SignOut("Application");
				context.Response.Redirect(ConstructLogOutUrl(context));
				_logger.TraceInfo("Redirected to LogOut");
				return true;
			}
			// With no cookies, or without both refresh cookies, the request falls through to the
			// later checks, which return false unless the refresh path equals the bearer or
			// redirect path.
			if (context.Request.Path.Equals(_options.RefreshPath) && context.Request.Cookies.Count() > 0)
			{
				_logger.TraceInfo($"Refreshing from {context.Request.Cookies.Count()} Cookies");
				// the port where the app is running lets the middleware differentiate the cookies
				string port = context.Request.Uri.Port.ToString();
				// When the cookie is absent, SingleOrDefault yields a default pair whose Value is
				// null, which the check below relies on.
				KeyValuePair<string, string> encryptedTokenCookie = context.Request.Cookies.Where(x => x.Key == REFRESH_TOKEN_NAME + port).SingleOrDefault();
				KeyValuePair<string, string> nonce = context.Request.Cookies.Where(x => x.Key == NONCE + port).SingleOrDefault();
				//have to check if it is there because a new user could be making this request
				if (encryptedTokenCookie.Value != null && nonce.Value != null)
				{
					// Both cookie values must be Base64; malformed text throws FormatException,
					// and a ciphertext that does not decrypt with this key and IV can throw
					// CryptographicException. Neither is caught here.
					string refreshToken = DecryptRefreshToken(Convert.FromBase64String(encryptedTokenCookie.Value),Convert.FromBase64String(nonce.Value));
					string refreshedTokenResponse = await ProcessRefreshCallAsync(refreshToken);
					JavaScriptSerializer serializer = new JavaScriptSerializer();
					// The reply must be a JSON object; UpdateSessionWithNewTokens and
					// AppendTokenResponse index access_token from it, and the session update also
					// needs expires_in.
					Dictionary<string, object> tokenResponse = serializer.Deserialize<Dictionary<string, object>>(refreshedTokenResponse);
					UpdateSessionWithNewTokens(context, tokenResponse);
					// use our own design to include the access token as in the back channel token exchange
					AppendTokenResponse(context, tokenResponse);
					return true;
				}
				_logger.TraceInfo("Invalid cokkie value.");
			}
			// The bearer path always ends the pipeline, even when no token is available.
			if (context.Request.Path.Equals(_options.BearerTokenPath))
			{
				return ExchangeCookieForBearerTokenValue(context);
			}
			if (!context.Request.Path.Equals(_options.RedirectUrlPath))
			{
				_logger.TraceInfo($"Skiping redirection request {_options.RedirectUrlPath}");
				return false;
			}
			// Set by one of the two branches below and used for the final redirect.
			Uri redirectUri = null;

			// A request with no signed-in user goes through the code exchange. An already
			// signed-in user, or a context without an Authentication manager, is only redirected
			// to the state target.
			if (context.Authentication != null && context.Authentication.User == null)
			{
				string tokenResponse = null;
				// Any exception in the exchange, including the InvalidDataException below, reaches
				// the outer handler, which writes an error page and ends the request.
				try
				{
					_logger.TraceInfo("Looking for code and state query-string arguments");
					string code = context.Request.Query.Get("code");
					string state = context.Request.Query.Get("state");
					if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(state))
					{
						string message = "Missing expected code or state query-string arguments";
						_logger.TraceError(message);
						throw new InvalidDataException(message);
					}
					_logger.TraceInfo("Post to token uri to get the access token back");
					List<KeyValuePair<string, string>> parms = new List<KeyValuePair<string, string>>();
					parms.Add(new KeyValuePair<string, string>("grant_type", "authorization_code"));
					parms.Add(new KeyValuePair<string, string>("code", code));
					parms.Add(new KeyValuePair<string, string>("client_id", _options.ClientId));
					// OAuth requires redirect_uri to match the one used in the authorization
					// request. It is rebuilt from this request as scheme, host, port and path,
					// which drops the code and state query.
					parms.Add(new KeyValuePair<string, string>("redirect_uri", context.Request.Uri.GetLeftPart(UriPartial.Path)));
					tokenResponse = await PostFormUrlEncodedRequest(_options.TokenUri.ToString(), parms);
					_logger.TraceInfo("Obtained request access token");
					JavaScriptSerializer serializer = new JavaScriptSerializer();
					string protectedText;
					Dictionary<string, object> tokenResponseDict;
					try
					{
						// A top-level JSON object deserializes to Dictionary<string, object>. An
						// array, non-JSON text or a missing access_token throws here, and the raw
						// reply is logged before the exception is rethrown.
						tokenResponseDict = (Dictionary<string, object>)serializer.DeserializeObject(tokenResponse);
						protectedText = (string)tokenResponseDict["access_token"];
					}
					catch (Exception)
					{
						_logger.TraceError("Failed to parse (JSON expected) response value:" + tokenResponse);
						throw;
					}
					// The access token is a protected AuthenticationTicket rather than an opaque
					// string, so its claims are read locally without another server call.
					AuthenticationTicket ticket = UnprotectTicket(protectedText);// the access token comes as the ticket...
					ClaimsIdentity claimsIdentity = ticket.Identity;
					List<Claim> claims = new List<Claim>(claimsIdentity.Claims);
					
					// The ticket must carry a "session" claim holding a GUID. First throws when
					// the claim is missing and the Guid constructor throws on malformed text; both
					// end in the outer error page.
					Guid appSessionId = new Guid(claims.First(c => c.Type=="session").Value);
					// Copies the ticket's claims into a new identity typed "Application", keeping
					// the ticket's name and role claim types so name and role lookups resolve as
					// they did on the original.
					ClaimsIdentity user = new ClaimsIdentity(
						claims,
						"Application",
						claimsIdentity.NameClaimType,
						claimsIdentity.RoleClaimType);
					var signinResponseDictionary = new Dictionary<string, string>{ { "access_token", protectedText } };
					_logger.TraceInfo("Attempt to sign in");
					// IsPersistent false asks for a session-only sign-in; the raw access token is
					// kept in the authentication properties.
					context.Authentication.SignIn(
						new AuthenticationProperties(signinResponseDictionary)
						{
							IsPersistent = false
						},
						new[] { user });
					IAppLocalSessionManager appLocalSessionStore = null;
					// Placeholder shown in the log lines when the store factory returns null.
					string concreteType = "***null***";
					// Failures from here on leave the user already signed in, but the user gets an
					// error page instead of a redirect.
					try
					{
						_logger.TraceInfo("ImplementRedirect - Set your cooke, getting ready to store your session");
						appLocalSessionStore = GetAppSessionStore(context);
                        if (appLocalSessionStore != null)
						{
							concreteType = appLocalSessionStore.GetType().FullName;
						}
						_logger.TraceInfo($"ImplementRedirect - got an IAppLocalSessionManager instance of type {concreteType}");
						string refreshToken = null;
						if (tokenResponseDict.ContainsKey("refresh_token"))
						{
							refreshToken = (string)tokenResponseDict["refresh_token"];
							AppendRefreshCookie(refreshToken, context);
						}
						DateTime? expiry = null;
						if (tokenResponseDict.ContainsKey("expires_in"))
						{
							// For example, expires_in 3600 gives an expiry of the current UTC time
							// plus one hour.
							expiry = DateTime.UtcNow.AddSeconds((int)tokenResponseDict["expires_in"]);
						}
						// The session is keyed by the ticket's session claim, which
						// UpdateSessionWithNewTokens later reads back from the signed-in user to
						// find this session again.
						appLocalSessionStore.StoreSession(appLocalSessionStore.CreateNewSession(appSessionId, protectedText, refreshToken, _options.ClientId, expiry));
						_logger.TraceInfo($"ImplementRedirect - Wrote a session to an IAppLocalSessionManager instance of type {concreteType}");

						redirectUri = ResolveRedirectUri(context, state);
						_logger.TraceInfo($"ImplementRedirect - generated redirect uri: {redirectUri}");
					}
					catch (Exception ex)
					{
						_logger.TraceError($"ImplementRedirect - Failed to write a session to an IAppLocalSessionManager instance of type {concreteType}");
						_logger.TraceError($"ImplementRedirect - {ex.Message}");
						using (var writer = new StreamWriter(context.Response.Body))
						{
							writer.WriteLine("Sorry, you authenticated and we were't able to redirect you. <br> Please navigate to the desired Url again manually.");
							writer.Flush();
						}
						return true;
					}
				}
				catch (Exception ex)
				{
					_logger.TraceError("ImplementRedirect - Failed to exchange a code for a token from the authorization service.");
					_logger.TraceError("ImplementRedirect - Response faild " + string.Format(" Error Was: {0}", ex.Message));
					using (var writer = new StreamWriter(context.Response.Body))
					{
						writer.WriteLine("Sorry, there was a problem with authentication. <br> Please try again or contact support to check system availability.");
						writer.Flush();
					}
					return true;
				}
			}
			else
			{
				// No exchange is needed here, because the state alone selects where to send the
				// user; a missing state throws out of Invoke uncaught.
				string state = context.Request.Query.Get("state");
				_logger.TraceInfo("Looking for state query-string argument");
				if (string.IsNullOrEmpty(state))
				{
					string message = "Missing expected state query-string argument";
					_logger.TraceError(message);
					throw new InvalidDataException(message);
				}
				redirectUri = ResolveRedirectUri(context, state);
			}
			// This is either the validated state URI or the landing page, and the landing page may
			// be relative.
			context.Response.Redirect(redirectUri.ToString());
			_logger.TraceInfo($"Redirecting to {redirectUri}");
			return true;
		}

		/// <summary>
		/// Unprotect Ticket (Hold live client properties) 
		/// </summary>
		/// <param name="protectedText"></param>
		/// <returns></returns>
		private AuthenticationTicket UnprotectTicket(string protectedText)
		{
			// Reverses the access token's protection in three steps: Base64Url-decode it,
			// unprotect it with the options' data protector, then deserialize it with OWIN's
			// ticket serializer. Each null check only logs, and execution moves on to the next
			// step.
			IDataSerializer<AuthenticationTicket> accessToken = Microsoft.Owin.Security.DataHandler.Serializer.DataSerializers.Ticket;
			IDataProtector protector = _options.GetDataProtector();
			ITextEncoder DataHandler = Microsoft.Owin.Security.DataHandler.Encoder.TextEncodings.Base64Url;

			if (protectedText == null)
			{
				_logger.TraceError(@"Generated a null protected access token");
			}

			byte[] ticket = DataHandler.Decode(protectedText);
			if (ticket == null)
			{
				_logger.TraceError(@"Failed while decoding protected access token");
			}

			byte[] userData = protector.Unprotect(ticket);
			if (userData == null)
			{
				_logger.TraceError(@"failed while unprotecting access token");
			}

			return accessToken.Deserialize(userData);
		}
		/// <summary>
		/// Implements back channel request to Get bearer token from Access_Token Cookie
		/// </summary>
		/// <param name="context"></param>
		private bool ExchangeCookieForBearerTokenValue(IOwinContext context)
		{
			// Writes {"access_token":"…"} from the OWIN environment entry
			// "mx-access-token-from-cookie" when that entry exists. Otherwise the body stays
			// empty, and the caller still treats the request as handled.
			_logger.TraceInfo($"Requesting for bearer token");
			object accessToken;
			if (context.Environment.TryGetValue("mx-access-token-from-cookie", out accessToken))
			{
				context.Response.Write($@"{{""access_token"":""{accessToken}""}}");
				_logger.TraceInfo("Setting bearer token into the Response");
			}
			else
			{
				_logger.TraceWarning("Requested bearer token could not be retrieved from the current cookie.");
			}
			return true;
		}

		#region Refresh Token Flow
		/// <summary>
		/// Saves the current refresh token as a cookie so that we can access through the browser
		/// append path Uri to the cookie as well
		/// </summary>
		/// <param name="refreshToken">plain text refresh token</param>
		private void AppendRefreshCookie(string refreshToken,IOwinContext context)
		{
			// Both cookies are HttpOnly and Secure, so scripts can't read them and browsers send
			// them only over HTTPS. They are scoped to RefreshPath, so only the refresh endpoint
			// and the paths below it receive them.
			_logger.TraceInfo("Appending refresh token to response cookies");
			Dictionary<string,string> encryptionItems = EncryptRefreshToken(refreshToken);
			string port = context.Request.Uri.Port.ToString();
			context.Response.Cookies.Append(REFRESH_TOKEN_NAME + port , encryptionItems[REFRESH_TOKEN_NAME],
	   new CookieOptions() { 
		   HttpOnly = true,
		   Secure = true,
		   Path = _options.RefreshPath.ToString()
	   });
			context.Response.Cookies.Append(NONCE + port, encryptionItems[NONCE],
	   new CookieOptions() { 
		   HttpOnly = true,
		   Secure = true,
		   Path = _options.RefreshPath.ToString()
	   });
		}
		/// <summary>
		/// Encrypts the refresh token with AES and returns it together with its IV
		/// </summary>
		/// <param name="refreshToken"></param>
		/// <returns></returns>
		private Dictionary<string,string> EncryptRefreshToken(string refreshToken)
		{
			_logger.TraceInfo("Encrypting refresh token");
			// Rejects a null or empty token before any crypto work.
			Guard.ArgumentNotNullOrEmptyString(refreshToken, "refreshToken");
			byte[] kryptic;
			Dictionary<string, string> encryptionItems = new Dictionary<string, string>();
			using (Aes aesAlg = Aes.Create())
			{
				// The key is the UTF-8 bytes of the first 16 characters of ClientId. ClientId
				// needs at least 16 characters, or Substring throws, and 16 ASCII characters give
				// a 16-byte AES-128 key.
				aesAlg.Key = Encoding.UTF8.GetBytes(_options.ClientId.Substring(0, 16));
				// Create an encryptor to perform the stream transform.
				ICryptoTransform encryptor = aesAlg.CreateEncryptor();
				// Create the streams used for encryption.
				using (MemoryStream msEncrypt = new MemoryStream())
				{
					using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
					{
						using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
						{
							//Write all data to the stream.
							swEncrypt.Write(refreshToken);
						}
						// Read only after the writer's using block ends: disposing the writer
						// closes the CryptoStream, which writes the final padded block, so an
						// earlier read would miss it.
						kryptic = msEncrypt.ToArray();
					}
				}
				// Aes.Create supplies a fresh random IV, so the same token encrypts differently
				// each time. The IV must travel with the ciphertext, and here it does so as the
				// nonce cookie.
				encryptionItems.Add(NONCE, Convert.ToBase64String(aesAlg.IV));
			}
			encryptionItems.Add(REFRESH_TOKEN_NAME, Convert.ToBase64String(kryptic));
			_logger.TraceInfo("Finished encrypting refresh token");
			return encryptionItems;
		}
		/// <summary>
		/// Decrypts refresh tokens for vanilla AES.
		/// </summary>
		/// <param name="encryptedToken"></param>
		/// <returns></returns>
		private string DecryptRefreshToken(byte[] encryptedToken,byte[] vector)
		{
			// Uses the same key derivation as EncryptRefreshToken, with the IV taken from the
			// nonce cookie; a key or IV of the wrong length makes the setters throw.
			Guard.ArgumentNotNull(encryptedToken, "encryptedToken");
			Guard.ArgumentNotNull(vector, "vector");
			_logger.TraceInfo("Decrypting refresh token");
			string plainTextToken = null;
			using (Aes aesAlg = Aes.Create())
			{
				aesAlg.Key = Encoding.UTF8.GetBytes(_options.ClientId.Substring(0, 16));
				aesAlg.IV = vector;
				// Create a decrytor to perform the stream transform.
				ICryptoTransform decryptor = aesAlg.CreateDecryptor();
				// Create the streams used for decryption.
				using (MemoryStream msDecrypt = new MemoryStream(encryptedToken))
				{
					using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
					{
						using (StreamReader srDecrypt = new StreamReader(csDecrypt))
						{

							// Read the decrypted bytes from the decrypting stream and place them in a string.
							plainTextToken = srDecrypt.ReadToEnd();
						}
					}
				}
			}
			_logger.TraceInfo("Finished refresh token decryption");
			return plainTextToken;
		}
		private async Task<string> ProcessRefreshCallAsync(string refreshToken)
		{
			// A cookie that decrypts to an empty string stops here with InvalidDataException,
			// before any network call.
			if (string.IsNullOrEmpty(refreshToken))
			{
				_logger.TraceError(@"Invalid refesh token.");
				throw new InvalidDataException("Missing expected code or state query-string arguments.");
			}
			// The refresh grant posts grant_type, refresh_token and client_id to the same token
			// endpoint as the code exchange.
			List<KeyValuePair<string, string>> parms = new List<KeyValuePair<string, string>>();
			parms.Add(new KeyValuePair<string, string>("grant_type", "refresh_token"));
			parms.Add(new KeyValuePair<string, string>("refresh_token", refreshToken));
			parms.Add(new KeyValuePair<string, string>("client_id", _options.ClientId));
			_logger.TraceInfo("Processing refresh call");
			return await PostFormUrlEncodedRequest(_options.TokenUri.ToString(), parms);
		}
		#endregion
		/// <summary>
		/// Http Post Method that supports x-www-form-urlencoded MIME requests form security validation against a thumbprint
		/// </summary>
		/// <param name="postUri"></param>
		/// <param name="values"></param>
		/// <returns>String with post response</returns>
		private async Task<string> PostFormUrlEncodedRequest(string postUri, List<KeyValuePair<string, string>> values)
		{
			// Builds a new handler and client for each call, posts the form-encoded body and
			// returns the response text whatever the HTTP status.
			_logger.TraceInfo($"Executing (x-www-form-urlencoded) POST Request to {postUri}");
			string post = null;
			using (WebRequestHandler webRequestHandler = new WebRequestHandler())
			{
				if (!string.IsNullOrWhiteSpace(_options.Thumbprint))
				{
					_logger.TraceInfo("Setting up a server certificate validation callback");
					webRequestHandler.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
					{
						IEnumerable<X509Certificate2> expectedChain = chain.ChainElements.Cast<X509ChainElement>().Select(e => e.Certificate);
						// && binds tighter than ||, so a certificate passes when there are no
						// errors, or when the only error is a chain error and some chain element
						// has exactly this thumbprint (ordinal, case-sensitive). A name mismatch
						// is still rejected.
						return sslPolicyErrors == SslPolicyErrors.None || sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors && expectedChain.Any(c => c.Thumbprint == _options.Thumbprint);
					};
				}
				using (HttpClient client = new HttpClient(webRequestHandler))
				{
					// set variables for FromUrlEncoded encoding
					// FormUrlEncodedContent constructor takes KeyValuePair<string,string> and maps to content via NameValueCollection (key, values)
					FormUrlEncodedContent content = new FormUrlEncodedContent(values);
					HttpResponseMessage hrm = await client.PostAsync(postUri, content);
					post = await hrm.Content.ReadAsStringAsync();
				}
			}
			_logger.TraceInfo($"Request response arrived successfully");
			return post;
		}
		/// <summary>
		/// Appends back-channel json response as "access_token" to the Response
		/// </summary>
		/// <param name="context"></param>
		/// <param name="tokenResponse"></param>
		private void AppendTokenResponse(IOwinContext context, Dictionary<string, object> tokenResponse)
		{
			if (context.Response.Headers.ContainsKey("Cache-Control"))
			{
				// Replaces any Cache-Control value already set, so the token reply is never
				// cached.
				context.Response.Headers.SetCommaSeparatedValues("Cache-Control", "no-cache", "no-store");
			}
			else
			{
				context.Response.Headers.Add("Cache-Control", new[] { "no-cache", "no-store" });
			}
			_logger.TraceInfo("appending access token to Response");
			// Indexing throws KeyNotFoundException when the reply has no access_token.
			context.Response.Write($@"{{""access_token"":""{tokenResponse["access_token"]}""}}");
			object refreshToken;
			if (tokenResponse.TryGetValue("refresh_token", out refreshToken))
			{
				// An empty or whitespace refresh token leaves the existing cookies as they are.
				if (!string.IsNullOrWhiteSpace(refreshToken.ToString()))
				{
					AppendRefreshCookie(refreshToken.ToString(), context);
				}
			}
		}
		private void UpdateSessionWithNewTokens(IOwinContext context, Dictionary<string, object> tokenResponse)
		{
			// Finds the session through the signed-in user's "session" claim and overwrites its
			// tokens; when no session matches, nothing is stored. Unlike the code exchange,
			// expires_in is required here, and indexing throws when it is absent.
			IAppLocalSessionManager appLocalSessionStore = GetAppSessionStore(context);
			ApplicationSession session = appLocalSessionStore.FindSessionById(GetAppSessionId(context));
			if (session != null)
			{
				session.AccessToken = tokenResponse["access_token"].ToString();
				if (tokenResponse.ContainsKey("refresh_token")) session.RefreshToken = tokenResponse["refresh_token"].ToString();
				session.AccessTokenExpiry = DateTime.UtcNow.AddSeconds((int)tokenResponse["expires_in"]);
				_logger.TraceInfo($"Updating session with new tokens {session}");
				appLocalSessionStore.StoreSession(session);
			}
		}
		private IAppLocalSessionManager GetAppSessionStore(IOwinContext context)
		{
			var factory = context.GetCoreServiceFactory();
			// Calls the configured factory on every use, so with the default factory each call
			// returns a new DefaultAppSessionManager.
			return _options.AppLocalSessionManagerFactory(factory);
		}
		private static Guid GetAppSessionId(IOwinContext context)
		{
			// Returns Guid.Empty when there is no user or no "session" claim; a malformed claim
			// value makes Guid.Parse throw.
			if (context.Authentication.User == null)
			{
				return Guid.Empty;
			}
			var appSessionId = context.Authentication.User.Claims.FirstOrDefault(c => c.Type == "session");
			if (appSessionId == null)
			{
				return Guid.Empty;
			}
			return Guid.Parse(appSessionId.Value);
		}
		private Uri ResolveRedirectUri(IOwinContext context, string state)
		{
			Uri redirectUri;
			// Accepts the state only as an absolute http or https URI whose host matches this
			// request's host, ignoring case. A state that names another host, or a relative path,
			// falls back to LandingPage.
			if (Uri.TryCreate(state, UriKind.Absolute, out redirectUri)
				&& (redirectUri.Scheme == Uri.UriSchemeHttp || redirectUri.Scheme == Uri.UriSchemeHttps)
				&& string.Equals(redirectUri.Host, context.Request.Uri.Host, StringComparison.OrdinalIgnoreCase))
			{
				return redirectUri;
			}
			return new Uri(_options.LandingPage.ToString(), UriKind.RelativeOrAbsolute);
		}
		private string ConstructLogOutUrl(IOwinContext context)
		{
			// ReturnUrl is only the scheme, host and port of this request, inserted as is without
			// URL-encoding.
			string redirectUri = $@"{_options.AuthorizationLogOutUri}?ReturnUrl={context.Request.Uri.GetLeftPart(UriPartial.Authority)}";
			_logger.TraceInfo($"Constructing LogOut URL: {redirectUri}");
			return redirectUri;
		}
	}
}
