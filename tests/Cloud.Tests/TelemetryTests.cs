using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.AppInsights;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Interception.Unity;
using Brabefen.Cloud.Metrics;
using Brabefen.Cloud.Telemetry;
using Brabefen.Cloud.Telemetry.Client;
using Brabefen.Cloud.Telemetry.Client.AppInsights;
using Brabefen.Cloud.FileStorage.Azure;
using Brabefen.Cloud.Valet.Contracts;
using Castle.DynamicProxy;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Xunit;
using SeverityLevel = Microsoft.ApplicationInsights.DataContracts.SeverityLevel;

namespace Cloud.Tests
{
    public interface IStore
    {
        string Get(string key);
        Task<string> GetAsync(string key);
        Task PutAsync(string key);
    }

    public interface ICounter
    {
        int Count(string key);
    }

    public class TelemetryTests
    {
        class Store : IStore
        {
            readonly string _value; public readonly List<string> Puts = new List<string>();
            public Store(string value) { _value = value; }
            public string Get(string key) => _value == "fail" ? throw new InvalidOperationException("down") : _value;
            public Task<string> GetAsync(string key) => _value == "fail" ? throw new InvalidOperationException("down") : Task.FromResult(_value);
            public Task PutAsync(string key) { Puts.Add(key); return Task.CompletedTask; }
        }

        // Records the calls made on an interface, answering each with the default of its return type.
        class Recorder : IInterceptor
        {
            public readonly List<(string Method, object[] Args)> Calls = new List<(string, object[])>();
            public void Intercept(IInvocation invocation) => Calls.Add((invocation.Method.Name, invocation.Arguments));
        }

        static IMetricCatalogServiceClient Catalog(Guid metricId)
        {
            var metric = new MetricCatalogEntryDTO { Id = metricId, AppId = Guid.NewGuid(), Name = "ItemsCopied", Description = "copy", Units = "items",
                MessageTemplate = "Copied $$Count$$ items", MetricType = MetricType.Event, QualityOfService = MetricQualityOfService.Telemetry };
            var fake = new ProxyGenerator().CreateInterfaceProxyWithoutTarget<IMetricCatalogServiceClient>(new CatalogAnswer(metric));
            return fake;
        }

        class CatalogAnswer : IInterceptor
        {
            readonly MetricCatalogEntryDTO _metric;
            public CatalogAnswer(MetricCatalogEntryDTO metric) { _metric = metric; }
            public void Intercept(IInvocation invocation) =>
                invocation.ReturnValue = invocation.Method.Name == "GetMetricByIdAsync" && (Guid)invocation.Arguments[0] == _metric.Id
                    ? Task.FromResult(_metric) : Task.FromResult<MetricCatalogEntryDTO>(null);
        }

        [Fact]
        public void CompositeBuilder_fans_calls_out_by_error_strategy_and_return_value_option()
        {
            var a = new Store("fail"); var b = new Store(null); var c = new Store("c"); var d = new Store("d");
            var tolerant = new CompositeBuilder<IStore>().For(a, b, c, d)
                .WithErrorStrategy(ErrorStrategy.ContinueWithOtherConfigurationManagers).HandleReturnValues(ReturnValueOption.GetNonNullFirst).Build();
            Assert.Equal("c", tolerant.Get("k"));
            Assert.Equal("c", tolerant.GetAsync("k").Result);
            tolerant.PutAsync("k1").Wait();
            Assert.All(new[] { a, b, c, d }, s => Assert.Equal(new[] { "k1" }, s.Puts));

            var last = new CompositeBuilder<IStore>().For(b, c, d).HandleReturnValues(ReturnValueOption.TakeLastNonDefault).Build();
            Assert.Equal("d", last.Get("k"));

            var strict = new CompositeBuilder<IStore>().For(a, c).WithErrorStrategy(ErrorStrategy.ReportImmediately).HandleReturnValues(ReturnValueOption.NonNull).Build();
            Assert.Throws<InvalidOperationException>(() => strict.Get("k"));
            Assert.Throws<InvalidOperationException>(() => new CompositeBuilder<IStore>().For(c).Build().Get("k"));
        }

        class Counter : ICounter
        {
            public int Count(string key) => 0;
        }

        [Fact]
        public void CompositeBuilder_answers_the_default_of_a_value_type_when_every_instance_answers_it()
        {
            var composite = new CompositeBuilder<ICounter>().For(new Counter(), new Counter()).HandleReturnValues(ReturnValueOption.TakeFirstNonDefault).Build();
            Assert.Equal(0, composite.Count("k"));
        }

        [Fact]
        public void PreEmptive_client_reports_a_filled_metric_event_and_sends_at_dispose()
        {
            var metricId = Guid.NewGuid();
            var traces = new Recorder();
            var logger = new ProxyGenerator().CreateInterfaceProxyWithoutTarget<ITraceEventProvider>(traces);
            var options = new PreEmptiveClientOptions(Guid.NewGuid(), "app", "1.0", Guid.NewGuid()) { Endpoint = "127.0.0.1:" + CloudCore.Tests.TestHttpServer.FreePort() };
            var client = new PreEmptiveTelemetryServiceClientFactory(Catalog(metricId)).CreateClient(options, logger);
            client.SendEvent(metricId, new Dictionary<string, string> { { "Count", "5" } });
            Assert.Throws<InvalidOperationException>(() => client.SendEvent(Guid.NewGuid()));
            ((IDisposable)client).Dispose();

            var info = traces.Calls.Where(t => t.Method == "TraceInfo").Select(t => (string)((object[])t.Args[1])[0]).ToList();
            Assert.StartsWith("ApplicationStart", info[0]);
            Assert.Contains(info, m => m.StartsWith("FeatureTick ItemsCopied:") && m.Contains("Message=Copied 5 items") && m.Contains("MetricType=Event"));
            Assert.Contains(traces.Calls, t => t.Method == "TraceError");
        }

        [Fact]
        public void AppInsights_telemetry_client_tracks_the_metric_as_an_event()
        {
            var metricId = Guid.NewGuid();
            var calls = new Recorder();
            var client = new AppInsightsTelemetryClient(new ProxyGenerator().CreateInterfaceProxyWithoutTarget<IAppInsightsClient>(calls), Catalog(metricId));
            client.SendEvent(metricId, new Dictionary<string, string> { { "Count", "7" } });

            var tracked = (EventDTO)calls.Calls.Single(c => c.Method == "TrackEvent").Args[0];
            Assert.Equal("ItemsCopied", tracked.Name);
            Assert.Equal("Copied 7 items", tracked.Properties["Message"]);
            Assert.Equal("Telemetry", tracked.Properties["QualityOfService"]);
            Assert.Throws<InvalidOperationException>(() => client.SendEvent(Guid.NewGuid()));
        }

        class Sink : ITelemetryProcessor
        {
            public readonly List<ITelemetry> Items = new List<ITelemetry>();
            public void Process(ITelemetry item) => Items.Add(item);
        }

        [Fact]
        public void Telemetry_initializer_tags_and_trace_filter_drops_below_source_severity()
        {
            CallContext.LogicalSetData(RequestContextWellKnownKey, "corr-9");
            var request = new RequestTelemetry();
            new RequestContextTelemetryInitializer { AppName = "Redaction" }.Initialize(request);
            Assert.Equal("corr-9", request.Context.Properties["CorrelationId"]);
            Assert.Equal("Redaction", request.Context.Properties["AppName"]);
            CallContext.FreeNamedDataSlot(RequestContextWellKnownKey);

            var sink = new Sink();
            var filter = new TraceTelemetryFilter(sink) { Sources = new List<TraceSource> { new TraceSource { Name = "Storage", Severity = SeverityLevel.Warning } } };
            TraceTelemetry Trace(string source, SeverityLevel level) { var t = new TraceTelemetry("m", level); if (source != null) t.Properties["SourceName"] = source; return t; }
            var kept = new ITelemetry[] { Trace("storage", SeverityLevel.Error), Trace("Other", SeverityLevel.Verbose), Trace(null, SeverityLevel.Verbose), request };
            foreach (var item in kept.Concat(new[] { Trace("Storage", SeverityLevel.Information) }))
                filter.Process(item);
            Assert.Equal(kept, sink.Items);
        }

        class ValetAnswer : IInterceptor
        {
            public int Calls;
            public void Intercept(IInvocation invocation)
            {
                Calls++;
                invocation.ReturnValue = Task.FromResult((string)invocation.Arguments[0] == "acct1"
                    ? new SasDTO { Signature = "BlobEndpoint=https://acct1/;SharedAccessSignature=sv=1&sig=z", Expiration = DateTimeOffset.UtcNow.AddHours(1) } : null);
            }
        }

        [Fact]
        public void AzureStorageTokenProvider_takes_the_SAS_query_from_the_valet_and_caches_it()
        {
            var valet = new ValetAnswer();
            var tokens = new AzureStorageTokenProvider(new ProxyGenerator().CreateInterfaceProxyWithoutTarget<IValetClient>(valet));
            Assert.Equal("?sv=1&sig=z", tokens.GetTokenAsync("acct1", CancellationToken.None).Result);
            Assert.Equal("?sv=1&sig=z", tokens.GetTokenAsync("acct1", CancellationToken.None).Result);
            Assert.Equal(1, valet.Calls);
            Assert.Equal(string.Empty, tokens.GetTokenAsync("acct2", CancellationToken.None).Result);
        }

        const string RequestContextWellKnownKey = "x-mcs-correlation";
    }
}
