/*
 * OWIN middleware that answers GET requests whose URL contains the configured version path,
 * returning JSON that describes an assembly loaded from the application's bin folder. Invoke
 * passes the request on only when ImplementVersionBehavior returns false, which happens for URLs
 * that do not match and for methods other than GET.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;

namespace Brabefen.Cloud.Core.Identity.Middleware
{
    internal class BrabefenVersionMiddleware<TOptions> : OwinMiddleware
        where TOptions : BrabefenVersionOptions
    {
        private readonly BrabefenVersionOptions _options;

        public BrabefenVersionMiddleware(OwinMiddleware next, TOptions options) : base(next)
        {
            _options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
            if (!ImplementVersionBehavior(context))
                await Next.Invoke(context);
        }

        private bool ImplementVersionBehavior(IOwinContext context)
        {
            var invoked = false;
            // A substring test on the lower-cased original URL, query string included; VersionPath
            // is lower-cased by its setter, so "/API/Service-Version?x" matches.
            if (context.Request.Uri.OriginalString.ToLower().Contains(_options.VersionPath))
            {
                if (context.Request.Method == "GET")
                {
                    Assembly
                        assembly = Assembly.LoadFrom(String
                            .Format("{0}bin\\{1}", HttpRuntime.AppDomainAppPath, _options.Library));
                    var version = assembly.GetName().Version;

                    var results = new Dictionary<string, string>()
                    {
                        {"buildVersion",version.ToString()},
                        {"fullName",assembly.FullName}
                    };

                    var jsonResults = new JavaScriptSerializer();
                    // No status code or content type is set here, so the response keeps its
                    // defaults.
                    context.Response.Write(jsonResults.Serialize(results));

                    invoked = true;
                }
                else
                    invoked = false;
            }

            return invoked;
        }
    }
}
