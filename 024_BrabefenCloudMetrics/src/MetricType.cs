/*
 * Lists the kinds of metric; their implicit values run from Unknown at 0 to Event at 4.
 */
namespace Brabefen.Cloud.Metrics
{
	public enum MetricType
	{
		Unknown,
		PointInTime,
		Cumulative,
		Attribute,
		Event
	}
}
