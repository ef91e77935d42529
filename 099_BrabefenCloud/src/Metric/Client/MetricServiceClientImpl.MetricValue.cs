using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Newtonsoft.Json.Linq;

namespace Brabefen.Cloud.Metrics
{
	internal partial class MetricServiceClientImpl
	{
		/// <summary>Reads the scalar "value" an OData function of the metric service returns.</summary>
		private async Task<double> RequestMetricValueAsync(Uri uri, CancellationToken cancellationToken)
		{
			var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);
			var response = await _handler.ExecuteAsync<string>(request, _retryPolicy, cancellationToken).ConfigureAwait(false);
			response.ThrowNakedResponseExceptionOnError();
			return JObject.Parse(response.ContentString).Value<double>("value");
		}
	}
}
