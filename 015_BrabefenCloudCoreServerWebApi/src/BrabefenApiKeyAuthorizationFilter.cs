using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Auth = Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.WebApi
{
	/// <summary>
	/// Enables authorization to HTTP protocol requests for controllers
	/// given a set of app names whose API keys may be used.
	/// </summary>
	public class BrabefenApiKeyAuthorizationFilter : IAuthorizationFilter, IBrabefenFilter<BrabefenApiKeyAuthorizationAttribute>
	{
		private const string API_KEY_HEADER = "x-apikey";
		
		private ICoreServiceFactory _factory;
		private Uri _authUri;
		private string _clientId;

		/// <summary>
		/// Gets or sets the attributes for which an incoming request is authorized to execute a controller's protocol request.
		/// </summary>
		public IEnumerable<BrabefenApiKeyAuthorizationAttribute> Attributes { get; set; }

		public BrabefenApiKeyAuthorizationFilter(ICoreServiceFactory factory)
		{
            _factory = factory;
			Guard.ArgumentNotNull(factory, "factory");

			IConfigurationManager config = _factory.GetConfigurationManager();
			string authRoot = config.GetSetting("AuthRoot");

			Guard.ArgumentNotNullOrEmptyString(authRoot, "AuthRoot");
			_authUri = new Uri(authRoot);

			_clientId = config.GetSetting("ClientId");
			Guard.ArgumentNotNullOrEmptyString(_clientId, "ClientId");
		}




		/// <summary>
		/// Gets a value indicating whether multiple filters can be specified. True only if AllowMultiple is true.
		/// </summary>
		public bool AllowMultiple
		{
			get { return false; }
		}

		/// <summary>
		/// Determines the app of the request's API key and evaluates it against
		/// <see cref="Attributes"/> so as to authorize the execution of the
		/// request of the <paramref name="actionContext"/> of a controller.
		/// </summary>
		/// <param name="actionContext">An <see cref="HttpActionContext"/> representing the execution of a controller's request.</param>
		/// <param name="cancellationToken">A cancellation token to cancel the execution.</param>
		/// <param name="continuation">A function to continue asynchronous execution of the request
		/// if the app has been evaluated to be authorized.</param>
		/// <returns>A task to execute the mechanism desribed above.</returns>
        public Task<HttpResponseMessage> ExecuteAuthorizationFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            Auth.AuthenticationServiceClient authClient = GetAuthServiceClient(_factory);

            string apiKey = null;
            Auth.ApplicationDTO app = null;

            if(actionContext.Request.Headers.Contains(API_KEY_HEADER))
                apiKey = actionContext.Request.Headers.GetValues(API_KEY_HEADER).FirstOrDefault();

            if (this.Attributes.Count() > 0)
                app = authClient.GetAppFromApiKeyAsync(apiKey).ConfigureAwait(false).GetAwaiter().GetResult();

            //Iterate through this filter's attributes
            foreach (BrabefenApiKeyAuthorizationAttribute attribute in this.Attributes)
            {
	            if (attribute.AcceptsAnyValidApiKey && app != null)
					return continuation();

                //Iterate through the app names in the attribute instance. If the
                //API key's app matches one of them, continue the request
                //(so as to invoke the controller method).
                foreach (string appName in attribute.AppNames)
                {
                    if (app != null && app.Name == appName)
                        return continuation();
                }
            }

                //If the code reaches this point, then we have determined the caller
                //is not authorized to invoke the execution of the controller's method,
                //thus we return an HttpResponseMessage with the request status code
                //requesting forbidden.
                return Task.FromResult<HttpResponseMessage>(
                new HttpResponseMessage(HttpStatusCode.Forbidden));
        }

        private Auth.AuthenticationServiceClient GetAuthServiceClient(ICoreServiceFactory _factory)
        {
            IUserContextProvider urcp = _factory.GetUserContextProvider();            
            IAppLocalSessionManager sessionManager = _factory.GetSimpleSessionManager();

            return Auth.AuthenticationServiceFactory.CreateAppClient(_clientId, _authUri, urcp.SessionId, sessionManager, null);
        }
    }

    public class BrabefenAuthorizationFilter : IAuthorizationFilter, IBrabefenFilter<BrabefenAuthorizationAttribute>
    {
        private ICoreServiceFactory _factory;

        /// <summary>
        /// Gets or sets the roles for which an incoming user is authorized to execute a controller's protocol request.
        /// </summary>
        public IEnumerable<BrabefenAuthorizationAttribute> Attributes { get; set; }

        public BrabefenAuthorizationFilter(ICoreServiceFactory factory)
        {
            _factory = factory;
        }




        /// <summary>
        /// Gets a value indicating whether multiple filters can be specified. True only if AllowMultiple is true.
        /// </summary>
        public bool AllowMultiple
        {
            get { return false; }
        }

        /// <summary>
        /// Evaluates the roles of <see cref="Attributes"/> with the given user so as to authorize the execution of the
        /// request of the <paramref name="actionContext"/> of a controller.
        /// </summary>
        /// <param name="actionContext">An <see cref="HttpActionContext"/> representing the execution of a controller's request.</param>
        /// <param name="cancellationToken">A cancellation token to cancel the execution.</param>
        /// <param name="continuation">A function to continue asynchronous execution of the request
        /// if the user's roles have been evaluated to be contained in the attributes' roles.</param>
        /// <returns>A task to execute the mechanism desribed above.</returns>
        public Task<HttpResponseMessage> ExecuteAuthorizationFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation)
        {
            IUserContextProvider urcp = _factory.GetUserContextProvider();

            //Iterate through this filter's attributes
            foreach (BrabefenAuthorizationAttribute attribute in this.Attributes)
            {
                //Iterate through the roles in the attribute instance. Use the
                //RC to determine if the user is in the role, and if so, continue
                //the request (so as to invoke the controller method).
                foreach (Guid roleId in attribute.Roles)
                {
                    if (urcp.IsUserInRole(roleId))
                        return continuation();
                }
            }

            //If the code reaches this point, then we have determined the user
            //is not authorized to invoke the execution of the controller's method,
            //thus we return an HttpResponseMessage with the request status code
            //requesting forbidden.
            return Task.FromResult<HttpResponseMessage>(
                new HttpResponseMessage(HttpStatusCode.Forbidden));
        }
    }
}
