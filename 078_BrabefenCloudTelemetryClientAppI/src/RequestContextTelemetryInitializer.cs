/*
 * Adds the current request's user name, user id claim, tenant claim and correlation id, plus the
 * configured AppName, to each telemetry item, reading RequestContext on every call and skipping
 * empty values.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;

namespace Brabefen.Cloud.Telemetry.Client.AppInsights
{
	public class RequestContextTelemetryInitializer : ITelemetryInitializer
	{
		public string AppName { get; set; }

		public void Initialize(ITelemetry telemetry)
		{
			if (!string.IsNullOrEmpty(RequestContext.UserName))
				telemetry.Context.User.AuthenticatedUserId = RequestContext.UserName;

			if (!string.IsNullOrEmpty(RequestContext.UserId))
				telemetry.Context.User.AccountId = RequestContext.UserId;

			if (!string.IsNullOrEmpty(RequestContext.CurrentTenant))
				telemetry.Context.Properties["TenantId"] = RequestContext.CurrentTenant;

			// CorrelationId falls back to "internal", so this property is always set.
			if (!string.IsNullOrEmpty(RequestContext.CorrelationId))
				telemetry.Context.Properties["CorrelationId"] = RequestContext.CorrelationId;

			if (!string.IsNullOrEmpty(AppName))
				telemetry.Context.Properties["AppName"] = AppName;
		}
	}
}
