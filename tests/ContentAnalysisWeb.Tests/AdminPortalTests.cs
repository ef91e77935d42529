using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http.Dispatcher;
using System.Web.Mvc;
using System.Web.Routing;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Admin.Portal;
using Brabefen.ContentAnalysis.Admin.Portal.App_Start;
using Brabefen.ContentAnalysis.Admin.Portal.Controllers;
using Brabefen.ContentAnalysis.Utility;
using Microsoft.Owin.Hosting;
using Microsoft.Practices.Unity;
using Newtonsoft.Json.Linq;
using Owin;
using Xunit;

namespace ContentAnalysisWeb.Tests
{
    /// <summary>The CA Admin Portal's Startup, on-prem (the Settings table's "Mode"), self-hosted on 127.0.0.1; the test plays
    /// the ASP.NET host's part (the application folder is the portal's site folder) and IIS's Windows authentication.</summary>
    public sealed class AdminPortalHost : IDisposable
    {
        private readonly IDisposable _app;
        private readonly IDisposable _origins;

        public AdminPortalHost()
        {
            Ports.KeepAppConfig();
            var root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(AdminPortalHost).Assembly.Location), "../../../.."));
            AppDomain.CurrentDomain.SetData(".appPath", Path.Combine(root, "025_BrabefenContentAnalysisAdminPort") + "/");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            var originsUrl = $"http://127.0.0.1:{Ports.Free()}/";
            _origins = WebApp.Start(originsUrl, app => app.Run(ctx => ctx.Response.WriteAsync("[\"http://127.0.0.1:8025\"]")));
            SettingHelper.Properties = new ConcurrentDictionary<string, string>
            {
                ["Mode"] = "OnPrem",
                ["Log4NetAppender"] = "FileSystem",
                ["LogLevel"] = "ALL",
                ["SqlRetryAttempts"] = "0",
                ["AuthThumbprint"] = string.Empty,
                ["BrabefenOriginUri"] = originsUrl + "api/v1.0/origins",
                ["ContentAnalysisResultsService"] = "http://127.0.0.1:8086/api/v1.0"
            };
            UnityConfig.GetConfiguredContainer().RegisterInstance<IAssembliesResolver>(new OwnAssemblies(typeof(Startup)));
            var url = $"http://127.0.0.1:{Ports.Free()}/";
            _app = WebApp.Start(url, app =>
            {
                AppBuilderUseExtensions.Use(app, (ctx, next) =>
                {
                    ctx.Request.User = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                    return next();
                });
                new Startup().Configuration(app);
            });
            Client = new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(20) };
        }

        public HttpClient Client { get; }

        public ICoreServiceFactory Factory => UnityConfig.GetConfiguredContainer().Resolve<ICoreServiceFactory>();

        public void Dispose()
        {
            Client.Dispose();
            _app.Dispose();
            _origins.Dispose();
        }
    }

    public class AdminPortalTests : IClassFixture<AdminPortalHost>
    {
        private readonly AdminPortalHost _host;

        public AdminPortalTests(AdminPortalHost host)
        {
            _host = host;
        }

        private class Request : HttpRequestBase
        {
            private readonly string _path;
            public Request(string path) { _path = path; }
            public override string AppRelativeCurrentExecutionFilePath => _path;
            public override string PathInfo => string.Empty;
        }

        private class Context : HttpContextBase
        {
            private readonly HttpRequestBase _request;
            public Context(string path) { _request = new Request(path); }
            public override HttpRequestBase Request => _request;
        }

        [Fact]
        public void DefaultIndex_IsTheSiteRootAndPointsAtThePortalSite()
        {
            var routes = new RouteCollection();
            RouteConfig.RegisterRoutes(routes);
            var route = routes.GetRouteData(new Context("~/"));

            var result = new DefaultController(_host.Factory).Index() as ViewResult;

            Assert.Equal(new[] { "Default", "Index" }, new[] { route.Values["controller"], route.Values["action"] });
            Assert.NotNull(result);
            Assert.Equal("http://127.0.0.1:8025", (string)result.ViewBag.ContentLocation);
        }

        [Fact]
        public async Task CurrentUser_IsTheWindowsUserOfTheBrabefenTenant()
        {
            var user = JObject.Parse(await _host.Client.GetStringAsync("api/v1.0/users/current"));

            Assert.Equal(WindowsIdentity.GetCurrent().Name, (string)user["UserName"]);
            Assert.Equal("Brabefen", (string)user["Tenant"]);
        }

        [Fact]
        public void WindowsUser_IsInTheRolesOfItsContextOnly()
        {
            var user = new WinUserContextProvider();

            Assert.True(user.IsUserInRole(Brabefen.Cloud.Core.Server.Constants.SystemRoles.TenantAdmins));
            Assert.False(user.IsUserInRole(Brabefen.Cloud.Core.Server.Constants.SystemRoles.Operators));
        }

        [Fact]
        public async Task ServiceVersion_IsThePortalAssemblyVersion()
        {
            var response = await _host.Client.GetAsync("api/service-version");
            var info = JObject.Parse(await response.Content.ReadAsStringAsync());

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(typeof(Startup).Assembly.FullName, (string)info["fullName"]);
        }

        [Fact]
        public async Task ServiceDiscoveryOnPrem_ListsPortalResultsAndTenantService()
        {
            var body = JToken.Parse(await _host.Client.GetStringAsync("api/service-discovery-onprem"));
            var catalog = (JArray)JObject.Parse((string)body)["serviceCatalog"];

            Assert.Equal(new[] { "CAAdminPortalUrl", "ContentAnalysisResultsService", "TenantService" }, catalog.Select(s => (string)s["name"]));
            Assert.Equal(new[] { "http://127.0.0.1:8025/portal/api/v1.0", "http://127.0.0.1:8086/api/v1.0", "http://127.0.0.1:8025/" }, catalog.Select(s => (string)s["url"]));
        }
    }
}
