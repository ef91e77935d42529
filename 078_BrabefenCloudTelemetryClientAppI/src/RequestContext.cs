using System;
using System.Linq;
using System.Web;
using System.Runtime.Remoting.Messaging;
using System.Security.Claims;

namespace Brabefen.Cloud.Telemetry.Client.AppInsights
{
	internal static class RequestContext
	{
		public const string WellKnownCorrelationScopeKey = "x-mcs-correlation";

		public static string CurrentTenant
		{
			get
			{
				var principal = GetCurrentPrincipal();

				var tenant = principal?.Claims.FirstOrDefault(c => c.Type == "tenancy");

				if (tenant == null)
					return null;

				return tenant.Value;
			}
		}

		public static string UserName
		{
			get
			{
				return GetCurrentPrincipal()?.Identity?.Name;
			}
		}

		public static string UserId
		{
			get
			{
				var principal = GetCurrentPrincipal();

				var user = principal?.Claims
										.FirstOrDefault(c => c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");

				if (user == null)
					return null;

				return user.Value;
			}
		}

		public static string CorrelationId
		{
			get
			{
				string correlationId = null;

				// In parallel workers we'd need to not touch HttpContext because it's not thread-safe
				if (HttpContext.Current != null && HttpContext.Current.Request != null)
				{
					correlationId = HttpContext.Current.Request.Headers.Get(WellKnownCorrelationScopeKey);
				}

				// assumes that if nothing is set on request context, we're insider a worker and we're using
				// CallContext to store a GUID on the thread so that we can set it to the relevant tracking logs
				if (string.IsNullOrEmpty(correlationId))
				{
					correlationId = (string)CallContext.LogicalGetData(WellKnownCorrelationScopeKey);
				}

				if (string.IsNullOrEmpty(correlationId))
				{
					correlationId = "internal";
				}

				return correlationId;
			}
		}

		private static ClaimsPrincipal GetCurrentPrincipal()
		{
			ClaimsPrincipal principal = null;

			if (HttpContext.Current != null && HttpContext.Current.User != null)
			{
				principal = HttpContext.Current.User as ClaimsPrincipal;
			}

			return principal;
		}
	}
}
