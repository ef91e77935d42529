/*
 * Lists a metric's quality-of-service kinds; Unknown is zero, the enum's default value.
 */
namespace Brabefen.Cloud.Metrics
{
	public enum MetricQualityOfService
	{
		Unknown = 0,
		Telemetry = 1,
		Health = 2,
		Billing = 3,
		Audit = 4
	}
}
