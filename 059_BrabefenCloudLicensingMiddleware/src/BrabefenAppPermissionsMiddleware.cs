/*
 * Gates each request on the user's roles and, optionally, on a license service check for one
 * application id. Invoke fetches a logger and runs ImplementPermissionsCheck. It passes the
 * request to the next middleware only when that check reports it did not write a response. A
 * failed role or app check ends in a redirect or a 403, unless the path allows anonymous access or
 * is the logout path. The options object and the _logger field are held on the instance and read
 * by the private helpers.
 */
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Identity.Middleware;
using Brabefen.Cloud.Core.Identity.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Microsoft.Owin;
using System;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Security;

namespace Brabefen.Cloud.Licensing.Middleware
{
    using Brabefen.Cloud.Core.Licensing;
    using Brabefen.Cloud.Core.Licensing.Client;

    public class BrabefenAppPermissionsMiddleware<TOptions> : OwinMiddleware where TOptions : BrabefenAppPermissionsOptions
    {
        private readonly BrabefenAppPermissionsOptions _options;
        /// <summary>
        /// Assigned at the start of each Invoke and used by ImplementPermissionsCheck, so it must
        /// be set before the check runs.
        /// </summary>
        private ITraceEventProvider _logger;

        public BrabefenAppPermissionsMiddleware(OwinMiddleware next, TOptions options)
            : base(next)
        {
            _options = options;
        }

        /// <summary>
        /// A true result from the check means a redirect or 403 is already on the response, so the
        /// pipeline stops here.
        /// </summary>
        public override async Task Invoke(IOwinContext context)
        {
            _logger = MiddlewareLoggerHelper.GetLogger(context, "AppPermissionMiddleware");
            // do check logic
            if (!await ImplementPermissionsCheck(context))
                // continue with execution
                await Next.Invoke(context);
        }

        /// <summary>
        /// Returns true only when it has written a redirect or a 403 status; every pass-through
        /// path returns false.
        /// </summary>
        private async Task<bool> ImplementPermissionsCheck(IOwinContext context)
        {
            bool handled = false; // assume not handled

            _logger.TraceInfo("Invoking task");

            var requestPath = context.Request.Path.ToString();

            //All applications are require to implement this option
            if (context.Request.Path.StartsWithSegments(new PathString("/api/service-version")))
            {
                return handled;
            }

            // Because of short-circuit evaluation, the remote license lookup in isAllowedApp is
            // awaited only after the role check succeeds.
            if (!isAllowedRole(context) || !await isAllowedApp(context))
            {
                // paths with anonymous access and the logout path continue with the chain
                if (!hasAnonymousAccess(requestPath, context.Request.Method) && !context.Request.Path.StartsWithSegments(new PathString("/auth/logout")))
                {
                    // An explicit RedirectUrl wins over the default TenantService error page. If
                    // neither applies, redirectUrl stays null and the request gets a plain 403.
                    Uri redirectUrl = null;
                    if (!String.IsNullOrEmpty(_options.RedirectUrl))
                    {
                        redirectUrl = new Uri(_options.RedirectUrl, UriKind.RelativeOrAbsolute);
                    }
                    else if (_options.UseDefaultRedirect)
                    {
                        redirectUrl = new Uri(context.GetCoreServiceFactory().GetServiceCatalogProvider().GetService("TenantService").Url + "/Error/Unauthorized");
                    }
                    var ctxUser = context.GetCoreServiceFactory().GetUserContextProvider();
                    // Without this, a request for a relative redirect page would itself fail the
                    // check and could never be served.
                    if (redirectUrl != null && !redirectUrl.IsAbsoluteUri && context.Request.Path.Equals(new PathString(_options.RedirectUrl)))
                    {
                        // the local redirect page itself continues with the chain
                        return handled;
                    }
                    else if (redirectUrl != null && context.Request.Path.Equals(new PathString(_options.HomePageUrl)))
                    {
                        // For example, with RedirectUrl "/denied", a request for the home page
                        // redirects to "/denied?pageref=" followed by the full request URL, then
                        // "&userref=" and the user name.
                        String anchor = String.Format("?pageref={0}&userref={1}", context.Request.Uri.AbsoluteUri.ToString(), ctxUser.UserName);
                        context.Response.Redirect((redirectUrl + anchor));
                    }
                    else
                        // Do not send, instead inform that user doens't have permissions to access the app
                        context.Response.StatusCode = (int)System.Net.HttpStatusCode.Forbidden;
                    handled = true;
                }
            }

            return handled;
        }

        /// <summary>
        /// Builds a principal with an empty name and no roles. It asks the ASP.NET URL
        /// authorization rules whether such an anonymous user may use this path with this HTTP
        /// verb.
        /// </summary>
        private bool hasAnonymousAccess(string urlPath, string httpVerb)
        {
            var identity = new GenericIdentity(string.Empty, string.Empty);
            var principal = new GenericPrincipal(identity, new string[] { });
            if (UrlAuthorizationModule.CheckUrlAccessForPrincipal(urlPath, principal, httpVerb))
                return true;

            return false;
        }

        /// <summary>
        /// A null or empty AllowedRoles list means no role restriction. Otherwise one matching role
        /// is enough; for example, with roles [A, B] and a user in B, the result is true.
        /// </summary>
        private bool isAllowedRole(IOwinContext context)
        {
            if (_options.AllowedRoles != null && _options.AllowedRoles.Length > 0)
            {
                var ctxUser = context.GetCoreServiceFactory().GetUserContextProvider();
                foreach (var role in _options.AllowedRoles)
                {
                    if (ctxUser.IsUserInRole(role))
                        return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the check is disabled. Otherwise it builds a license client from the
        /// AuthRoot setting and the LicenseService catalog URL, then asks whether the user has
        /// AppId.
        /// </summary>
        private async Task<bool> isAllowedApp(IOwinContext context)
        {
            if (_options.DoAppPermissionsCheck)
            {
                //Get Context
                var coreServices = context.GetCoreServiceFactory();
                string authBaseAddress = coreServices.GetConfigurationManager().GetSetting("AuthRoot");

                var ctxUser = coreServices.GetUserContextProvider();
                var loggerProvider = MiddlewareLoggerHelper.GetLogger(context, "AppPermissionMiddleware");
                ServiceCatalog catalog = coreServices.GetServiceCatalogProvider().GetService("LicenseService");

                //Invoking Service for validating the permissions - true or false
                return await new Brabefen.Cloud.Client.ClientBuilder()
                     .CreateLicenseClient(new Uri(authBaseAddress), new Uri(catalog.Url), ctxUser, null, loggerProvider)
                                 .HasApp(_options.AppId);
            }
            return true;
        }
    }

    /// <summary>
    /// Defaults are: app check off, no role list, no home page or redirect URL, and the default
    /// redirect on. UseBrabefenAppPermissions rejects an empty AppId when the check is on.
    /// </summary>
    public class BrabefenAppPermissionsOptions
    {
        private Guid _appId = Guid.Empty;
        private bool _doAppPermissionsCheck = false;
        private string _homePageUrl = null;
        private string _redirectUrl = null;
        /// <summary>
        /// True by default, so when no RedirectUrl is set, blocked home page requests go to the
        /// TenantService "/Error/Unauthorized" page.
        /// </summary>
        private bool _useDefaultRedirect = true;
        private Guid[] _allowedRoles = null;

        /// <summary>
        /// The Globally unique application identifier for the application.
        /// </summary>
        public Guid AppId
        {
            get { return _appId; }
            set { _appId = value; }
        }


        public bool DoAppPermissionsCheck
        {
            get { return _doAppPermissionsCheck; }
            set { _doAppPermissionsCheck = value; }
        }

        public string HomePageUrl
        {
            get { return _homePageUrl; }
            set { _homePageUrl = value; }
        }

        public string RedirectUrl
        {
            get { return _redirectUrl; }
            set { _redirectUrl = value; }
        }

        public Guid[] AllowedRoles
        {
            get { return _allowedRoles; }
            set { _allowedRoles = value; }
        }

        public bool UseDefaultRedirect
        {
            get { return _useDefaultRedirect; }
            set { _useDefaultRedirect = value; }
        }

        /// <summary>
        /// The app argument is not stored; all settings come from the property setters.
        /// </summary>
        public BrabefenAppPermissionsOptions(Owin.IAppBuilder app) { }
    }
}
