/*
 * Keeps a running count and sum of the values tracked in one aggregation window that began at
 * StartTimestamp. TrackValue changes both inside a spin lock, so each concurrent call adds exactly
 * one to Count and its value to Sum.
 */
using System;
using System.Threading;

namespace Brabefen.Cloud.Metric.Client
{
	internal class MetricAggregator
	{
		public DateTimeOffset StartTimestamp { get; }

		public int Count { get; private set; }
		public double Sum { get; private set; }

		private SpinLock _trackLock;

		public MetricAggregator(DateTimeOffset startTimestamp)
		{
			StartTimestamp = startTimestamp;
		}

		public void TrackValue(double value)
		{
			bool lockTaken = false;
			try
			{
				_trackLock.Enter(ref lockTaken);
				Count++;
				Sum += value;
			}
			finally
			{
				if (lockTaken)
				{
					_trackLock.Exit();
				}
			}
		}
	}
}
