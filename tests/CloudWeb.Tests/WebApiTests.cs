using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Filters;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.WebApi;
using Owin;
using Xunit;

namespace CloudWeb.Tests
{
    public class FiltersTestController : ApiController
    {
        public class Note { [Required(ErrorMessage = "Text is required")] public string Text { get; set; } }

        [HttpGet, Route("filters/admin"), BrabefenAuthorization("1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58")]
        public string Admin() => "ok";

        [HttpGet, Route("filters/apikey"), BrabefenApiKeyAuthorization("Portal")]
        public string ApiKey() => "ok";

        [HttpPost, Route("filters/notes"), ValidateModel]
        public string Post(Note note) => note.Text;

        [HttpGet, Route("filters/fail")]
        public string Fail() => throw new InvalidOperationException("boom");
    }

    [BrabefenAuthorization("1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58")]
    public class AdminControllerTestController : ApiController
    {
        [HttpGet, Route("filters/admin-controller")]
        public string Get() => "ok";
    }

    /// <summary>Keeps entities of any type by their Id (the app sessions of SimpleAppSessionManager).</summary>
    public class MemoryRepository<T> : IEntityRepository<T> where T : class
    {
        private readonly Dictionary<Guid, T> _items = new Dictionary<Guid, T>();
        private static Guid Id(T e) => ((ApplicationSession)(object)e).Id;
        public T Add(T entity) { _items[Id(entity)] = entity; return entity; }
        public T Update(T entity) => Add(entity);
        public T UpdateProperties(T entity, IEnumerable<string> properties) => Add(entity);
        public bool Delete(T entity) => _items.Remove(Id(entity));
        public int Delete(IQueryOptions queryOptions) => throw new NotSupportedException();
        public T Fetch(T entity) => _items.TryGetValue(Id(entity), out var e) ? e : null;
        public IEnumerable<T> FindWhere(IFilterExpression filter) => _items.Values;
        public IEnumerable<T> FindWhere(IQueryOptions queryOptions) => _items.Values;
        public int Count(T entityWithCriteria) => _items.Count;
        public int Count(IQueryOptions queryOptions) => _items.Count;
    }

    /// <summary>Controllers of this assembly only: under Mono, scanning 012's types fails on its System.Activities (Workflow) types.</summary>
    public class TestAssemblies : IAssembliesResolver
    {
        public ICollection<System.Reflection.Assembly> GetAssemblies() => new[] { typeof(TestAssemblies).Assembly };
    }

    public class WebApiTests
    {
        private const string AdminRole = "1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58";

        internal static Fake<ICoreServiceFactory> Factory(Guid[] roles, Dictionary<string, string> settings = null, Guid sessionId = default(Guid))
        {
            var user = new Fake<IUserContextProvider>()
                .On("IsUserInRole", i => roles.Contains((Guid)i.Arguments[0]))
                .On("SessionId", i => sessionId);
            var config = new Fake<IConfigurationManager>().On("GetSetting", i => settings != null && settings.TryGetValue((string)i.Arguments[0], out var v) ? v : null);
            var repositories = new Dictionary<Type, object>();
            return new Fake<ICoreServiceFactory>()
                .On("GetUserContextProvider", i => user.Object)
                .On("GetConfigurationManager", i => config.Object)
                .On("GetTenantProvider", i => new Fake<ITenantProvider>().On("CurrentTenant", _ => "contoso").Object)
                .On("GetServiceCatalogProvider", i => new Fake<IServiceCatalogProvider>().Object)
                .On("GetRepository", i =>
                {
                    var type = i.GenericArguments[0];
                    if (!repositories.TryGetValue(type, out var repo))
                        repositories[type] = repo = Activator.CreateInstance(typeof(MemoryRepository<>).MakeGenericType(type));
                    return repo;
                });
        }

        internal static TestHost Host(ICoreServiceFactory factory, Action<HttpConfiguration> more = null)
        {
            return new TestHost(app =>
            {
                var config = new HttpConfiguration();
                config.MapHttpAttributeRoutes();
                config.Services.Replace(typeof(IAssembliesResolver), new TestAssemblies());
                config.Services.Add(typeof(IFilterProvider), new MxInjectableApiFilterProvider(factory));
                more?.Invoke(config);
                app.UseWebApi(config);
            });
        }

        [Theory]
        [InlineData("filters/admin")]            // the role filter on the action
        [InlineData("filters/admin-controller")] // the role filter on the controller class
        public async Task RoleFilterLetsMembersInAndAnswersOthers403(string path)
        {
            using (var member = Host(Factory(new[] { new Guid(AdminRole) }).Object))
                Assert.Equal(HttpStatusCode.OK, (await member.Client.GetAsync(path)).StatusCode);
            using (var other = Host(Factory(new[] { Guid.NewGuid() }).Object))
                Assert.Equal(HttpStatusCode.Forbidden, (await other.Client.GetAsync(path)).StatusCode);
        }

        [Fact]
        public async Task ApiKeyFilterAsksTheIdentityServiceForTheKeysApp()
        {
            var requests = new List<HttpRequestMessage>();
            using (var identity = new TestHost(app => app.Run(ctx =>
            {
                requests.Add(new HttpRequestMessage(HttpMethod.Get, ctx.Request.Uri) { Headers = { { "Authorization", ctx.Request.Headers["Authorization"] ?? "" } } });
                ctx.Response.ContentType = "application/json";
                var known = ctx.Request.QueryString.Value.Contains("good-key");
                return ctx.Response.WriteAsync(known ? "{\"value\":[{\"Name\":\"Portal\"}]}" : "{\"value\":[]}");
            })))
            {
                var sessionId = Guid.NewGuid();
                var factory = Factory(new Guid[0], new Dictionary<string, string> { { "AuthRoot", identity.Uri.ToString() }, { "ClientId", "web" } }, sessionId).Object;
                var sessions = factory.GetSimpleSessionManager();
                sessions.StoreSession(sessions.CreateNewSession(sessionId, "app-token", null, "web", null));
                using (var host = Host(factory))
                {
                    Assert.Equal(HttpStatusCode.Forbidden, (await host.Client.GetAsync("filters/apikey")).StatusCode);
                    Assert.Empty(requests);
                    var bad = new HttpRequestMessage(HttpMethod.Get, "filters/apikey") { Headers = { { "x-apikey", "bad-key" } } };
                    Assert.Equal(HttpStatusCode.Forbidden, (await host.Client.SendAsync(bad)).StatusCode);
                    var good = new HttpRequestMessage(HttpMethod.Get, "filters/apikey") { Headers = { { "x-apikey", "good-key" } } };
                    Assert.Equal(HttpStatusCode.OK, (await host.Client.SendAsync(good)).StatusCode);
                    Assert.Contains("app-token", requests.Last().Headers.Authorization.ToString());
                }
            }
        }

        [Fact]
        public async Task InvalidModelIsAnswered400WithAnODataError()
        {
            using (var host = Host(Factory(new Guid[0]).Object))
            {
                var response = await host.Client.PostAsync("filters/notes", new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                var body = await response.Content.ReadAsStringAsync();
                Assert.Contains("20000", body);
                Assert.Contains("Text is required", body);
                var ok = await host.Client.PostAsync("filters/notes", new StringContent("{\"Text\":\"hi\"}", System.Text.Encoding.UTF8, "application/json"));
                Assert.Equal("\"hi\"", await ok.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task TraceExceptionLoggerTracesUnhandledExceptions()
        {
            var trace = new Fake<ITraceEventProvider>();
            using (var host = Host(Factory(new Guid[0]).Object, c => c.Services.Replace(typeof(IExceptionLogger), new TraceExceptionLogger(trace.Object))))
            {
                Assert.Equal(HttpStatusCode.InternalServerError, (await host.Client.GetAsync("filters/fail")).StatusCode);
                var logged = trace.Calls.Single(c => c.Method.Name == "TraceError");
                Assert.Equal("boom", ((Exception)logged.Arguments[0]).Message);
            }
        }
    }
}
