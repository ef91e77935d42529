using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Client.JobService.Models;
using Brabefen.Cloud.EnvironmentSettings;
using Brabefen.Cloud.Metrics;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web;
using Xunit;

namespace CloudCore.Tests
{
    class StaticToken : ITokenProvider
    {
        class AccessToken : IAccessToken
        {
            public DateTime Expiry { get; set; }
            public string RefreshToken { get; set; }
            public string Token { get; set; }
            public string ClientId { get; set; }
        }

        public Task<IAccessToken> RetrieveTokenAsync(CancellationToken cancellationToken)
            => Task.FromResult<IAccessToken>(new AccessToken { Token = "tok", ClientId = "client", Expiry = DateTime.UtcNow.AddHours(1) });
    }

    class StaticTenant : ITenantProvider
    {
        public string CurrentTenant => "contoso";
        public bool TenantIsKnown() => true;
    }

    public class ClientTests
    {
        [Fact]
        public async Task EnvironmentSettingsClient_CrudAndCache()
        {
            string auth = null;
            using (var server = new TestHttpServer((req, body) =>
            {
                auth = req.Headers["Authorization"];
                var path = Uri.UnescapeDataString(req.Url.AbsolutePath);
                switch (req.HttpMethod + " " + path)
                {
                    case "GET /api/v1.0/EnvironmentSettings": return (200, "{\"value\":[{\"Name\":\"a\",\"Value\":\"1\"}]}");
                    case "GET /api/v1.0/EnvironmentSettings('missing')": return (404, "");
                    case "POST /api/v1.0/EnvironmentSettings": return body.Contains("\"dup\"") ? (409, "exists") : (201, body);
                    case "PATCH /api/v1.0/EnvironmentSettings('a')": return (200, body);
                    case "DELETE /api/v1.0/EnvironmentSettings('a')": return (204, "");
                }
                return (500, "unexpected");
            }))
            {
                var client = new EnvironmentSettingsServiceClient(new EnvironmentSettingsClientOptions(server.Uri, new StaticToken()));

                Assert.Equal("1", (await client.GetAllSettingsAsync()).Single().Value);
                Assert.Equal("Bearer tok", auth);
                Assert.Equal("1", (await client.GetSettingByNameAsync("a")).Value);      // from the cache
                Assert.Single(server.Requests);
                Assert.Null(await client.GetSettingByNameAsync("missing", false));
                Assert.Equal("2", (await client.AddSettingAsync(new CreateSettingCommand("b", "2"))).Value);
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.AddSettingAsync(new CreateSettingCommand("dup", "3")));
                Assert.Equal("5", (await client.UpdateSettingAsync(new UpdateSettingCommand("a", "5"))).Value);
                await client.RemoveSettingAsync("a");
                Assert.DoesNotContain((await client.GetAllSettingsAsync()), s => s.Name == "a");
            }
        }

        [Fact]
        public async Task JobServiceClient_SubmitsSuspendsAndReadsDefinitions()
        {
            var jobId = Guid.NewGuid();
            var definitionId = Guid.NewGuid();
            using (var server = new TestHttpServer((req, body) =>
            {
                var path = Uri.UnescapeDataString(req.Url.AbsolutePath);
                if (path == "/api/v1.0/Jobs/Verb.Submit")
                    return (201, "");
                if (path == $"/api/v1.0/Jobs({jobId})/Verb.Suspend")
                    return (204, "");
                if (path == $"/api/v1.0/JobDefinitions({definitionId})")
                    return (200, $"{{\"id\":\"{definitionId}\",\"name\":\"nightly\"}}");
                return (404, "");
            }))
            {
                var client = new JobServiceClient(new JobServiceClientOptions(server.Uri, new StaticToken()));

                await client.SuspendJobAsync(jobId, "DailyLimitExceeded", true);
                Assert.Contains(server.Requests, r => r.StartsWith($"POST /api/v1.0/Jobs({jobId})/Verb.Suspend") && r.Contains("\"isAutoSuspend\":true"));
                Assert.Equal("nightly", (await client.GetJobDefinitionAsync(definitionId)).name);
                Assert.Null(await client.GetJobDefinitionAsync(Guid.NewGuid()));
            }
        }

        [Fact]
        public async Task MetricCatalogClient_ReadsMetricsAndMissingIsNull()
        {
            var metricId = Guid.NewGuid();
            using (var server = new TestHttpServer((req, body) =>
                Uri.UnescapeDataString(req.Url.AbsolutePath) == $"/api/v1.0/Metrics({metricId})"
                    ? (200, $"{{\"Id\":\"{metricId}\",\"Name\":\"FilesWritten\"}}")
                    : (404, "")))
            {
                var client = new MetricCatalogServiceClient(new MetricCatalogClientOptions(server.Uri, new StaticToken()));

                Assert.Equal("FilesWritten", (await client.GetMetricByIdAsync(metricId)).Name);
                Assert.Equal("FilesWritten", (await client.GetMetricByIdAsync(metricId)).Name);
                Assert.Single(server.Requests);                                             // second read came from the cache
                Assert.Null(await client.GetMetricByIdAsync(Guid.NewGuid()));
            }
        }

        [Fact]
        public async Task MetricServiceClient_AggregationLoopPostsTheSum()
        {
            var posted = new TaskCompletionSource<string>();
            using (var server = new TestHttpServer((req, body) =>
            {
                if (req.HttpMethod == "POST") posted.TrySetResult(body);
                return (201, "");
            }))
            using (var client = new MetricServiceClient(new MetricClientOptions(server.Uri, new StaticToken(), new StaticTenant())
                { MetricAggregationPeriod = TimeSpan.FromMilliseconds(200) }))
            {
                var metricId = Guid.NewGuid();
                await client.SendMetricAsync(metricId, 2);
                await client.SendMetricAsync(metricId, 3);

                Assert.Same(posted.Task, await Task.WhenAny(posted.Task, Task.Delay(10000)));
                Assert.Contains("\"Value\":5.0", posted.Task.Result);
                Assert.Contains("\"Tenant\":\"contoso\"", posted.Task.Result);
            }
        }

        [Fact]
        public async Task MetricServiceClient_SendsTheValuesStillAggregatedAtDispose()
        {
            var posted = new TaskCompletionSource<string>();
            using (var server = new TestHttpServer((req, body) =>
            {
                if (req.HttpMethod == "POST") posted.TrySetResult(body);
                return (201, "");
            }))
            {
                using (var client = new MetricServiceClient(new MetricClientOptions(server.Uri, new StaticToken(), new StaticTenant())
                    { MetricAggregationPeriod = TimeSpan.FromMilliseconds(200) }))
                {
                    await client.SendMetricAsync(Guid.NewGuid(), 4);
                }

                Assert.Same(posted.Task, await Task.WhenAny(posted.Task, Task.Delay(10000)));
                Assert.Contains("\"Value\":4.0", posted.Task.Result);
            }
        }

        [Fact]
        public async Task RequestHandler_RetriesTransientFailuresAndReturnsTheLastResponse()
        {
            var calls = 0;
            using (var server = new TestHttpServer((req, body) => ++calls < 3 ? (503, "busy") : (200, "ok")))
            {
                var retry = new Brabefen.Cloud.Retry.EnterpriseLibrary.EnterpriseRetry(null, "test", 3, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero);
                retry.OnIsTransient += (s, e) => e.Result = e.Exception is Brabefen.Cloud.Core.Server.Interfaces.ResponseException;
                var response = await new RequestHandler().ExecuteAsync<string>(new Request(server.Uri), retry);

                Assert.Equal(3, calls);
                Assert.Equal("ok", response.ResponseObject);

                calls = -10;
                var failed = await new RequestHandler().ExecuteAsync<string>(new Request(server.Uri), retry);
                Assert.Equal(System.Net.HttpStatusCode.ServiceUnavailable, failed.StatusCode);
                Assert.Throws<ResponseException<string>>(() => failed.ThrowOnError());
            }
        }
    }
}
