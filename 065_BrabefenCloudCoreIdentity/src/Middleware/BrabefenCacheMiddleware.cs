/*
 * Adds Cache-Control: no-cache, no-store to responses for any request whose lowercased URI
 * contains NoCachePath anywhere, the query string included, and leaves CORS preflights (OPTIONS
 * with an Origin header) alone. It never ends the pipeline: ImplementCacheBehavior always returns
 * false, so every request continues to the next middleware.
 */
using Brabefen.Cloud.Core.Identity.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces;
using Microsoft.Owin;
using System;
using System.Linq;
using System.Threading.Tasks;
namespace Brabefen.Cloud.Core.Identity.Middleware
{
    public class BrabefenCacheMiddleware<TOptions> : OwinMiddleware where TOptions : BrabefenCacheOptions
    {
		private readonly BrabefenCacheOptions _options;

		public BrabefenCacheMiddleware(OwinMiddleware next, TOptions options) : base(next)
        {
			_options = options;
        }
        public override async Task Invoke(IOwinContext context)
        {
			ITraceEventProvider _logger = MiddlewareLoggerHelper.GetLogger(context, "CacheMiddleware");
			_logger.TraceInfo("Invoking task");
			
			bool returned = ImplementCacheBehavior(context, _logger);
			if (!returned)
			{
				await Next.Invoke(context);
			}
		}
		private bool ImplementCacheBehavior(IOwinContext context, ITraceEventProvider _logger)
		{
			_logger.TraceInfo("Implementing Cache behavior");
			// The URI is lowercased to match NoCachePath, which the options setter already stores
			// in lowercase; the header set below replaces any existing Cache-Control value.
			if (context.Request.Uri.OriginalString.ToLower().Contains(_options.NoCachePath))
			{
				_logger.TraceInfo("Request has a NoCache option");
				if (context.Request.Headers.ContainsKey("Origin") && context.Request.Method == "OPTIONS")
				{
					return false;
				}
				if (context.Response.Headers.ContainsKey("Cache-Control"))
				{
					context.Response.Headers.SetCommaSeparatedValues("Cache-Control", "no-cache", "no-store");
				}
				else
				{ 
					context.Response.Headers.Add("Cache-Control", new[] { "no-cache", "no-store" });
				}
				_logger.TraceInfo("Set up Cache-Control");
			}
			return false;
		}
	}
}
