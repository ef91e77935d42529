using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brabefen.Cloud.Core.Identity.Managers;
using Brabefen.Cloud.Core.Identity.Middleware;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Licensing.Middleware;
using Microsoft.Practices.Unity;
using Owin;
using Xunit;

namespace CloudWeb.Tests
{
    /// <summary>The OWIN start of the site that <see cref="HostedTests"/> runs under the ASP.NET host (webhost/webhost.sh).</summary>
    public class HostedSite
    {
        public static readonly Guid AppId = new Guid("5d7c52a4-3a0e-4c55-9a55-0f6d2c1e2b11");

        public void Configuration(IAppBuilder app)
        {
            var licenses = ConfigurationManager.AppSettings["LicenseService"];
            var root = new UnityContainer();
            var trace = new Fake<ITraceEventProvider>().Object;
            root.RegisterInstance(trace);
            root.RegisterInstance(new Fake<ITraceManager>().On("Item", i => trace).Object);
            root.RegisterInstance(new Fake<IServiceCatalogProvider>().On("GetService", i => new ServiceCatalog { Name = (string)i.Arguments[0], Url = licenses }).Object);
            root.RegisterInstance(new Fake<IConfigurationManager>().On("GetSetting", i => licenses).Object);
            app.UseBrabefenDependencyInjection(new BrabefenDependencyInjectionOptions(app, () => Task.FromResult(root.CreateChildContainer())));
            app.Use((ctx, next) =>
            {
                var claims = new[] { new Claim("tenancy", "contoso"), new Claim(ClaimTypes.Name, "ann"), new Claim("client_id", "portal"), new Claim("access_token", "user-token") };
                Thread.CurrentPrincipal = ctx.Request.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Application"));
                return next();
            });
            app.Map("/claims", claims => claims.Use<ClaimsTransformationMiddleware>(new AccessTokenClaimAggregator(null))
                .Run(ctx => ctx.Response.WriteAsync(string.Join(";", ctx.Authentication.User.Claims.Select(c => c.Type + "=" + c.Value)))));
            app.UseBrabefenAppPermissions(new BrabefenAppPermissionsOptions(app) { DoAppPermissionsCheck = true, AppId = AppId, HomePageUrl = "/home" });
            app.Run(ctx => ctx.Response.WriteAsync("app"));
        }
    }

    /// <summary>A site folder (Web.config + bin/ of this assembly) run by webhost/webhost.sh as README starts web services.</summary>
    public sealed class HostedSiteFixture : IDisposable
    {
        public readonly List<string> LicenceCalls = new List<string>();
        private readonly TestHost _licenses;
        private readonly string _site = Path.Combine(Path.GetTempPath(), "cloudweb-site-" + Guid.NewGuid().ToString("N"));
        private readonly int _port = TestHost.FreePort();

        public HostedSiteFixture()
        {
            _licenses = new TestHost(app => app.Run(ctx =>
            {
                lock (LicenceCalls) LicenceCalls.Add(ctx.Request.Uri.PathAndQuery + " " + ctx.Request.Headers["Authorization"]);
                ctx.Response.ContentType = "application/json";
                return ctx.Response.WriteAsync("{\"IsAllowed\":false}");
            }));
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(_site, "bin"));
            foreach (var file in Directory.GetFiles(bin))
                File.Copy(file, Path.Combine(_site, "bin", Path.GetFileName(file)));
            var runtime = XDocument.Load(typeof(HostedSite).Assembly.Location + ".config").Root.Elements("runtime");
            new XDocument(new XElement("configuration",
                new XElement("appSettings",
                    Setting("owin:appStartup", typeof(HostedSite).FullName + ", " + typeof(HostedSite).Assembly.GetName().Name),
                    Setting("owin:AutomaticAppStartup", "false"),
                    Setting("LicenseService", Licenses)),
                // The service's rule: anonymous users may open /open only. The app permissions middleware reads it;
                // authentication is the OWIN pipeline's, so ASP.NET's own URL authorization is off.
                new XElement("location", new XAttribute("path", "open"), new XElement("system.web", new XElement("authorization",
                    new XElement("allow", new XAttribute("users", "?"))))),
                new XElement("system.web",
                    new XElement("authorization", new XElement("deny", new XAttribute("users", "?"))),
                    new XElement("httpModules", new XElement("remove", new XAttribute("name", "UrlAuthorization"))),
                    new XElement("httpHandlers", new XElement("add", new XAttribute("verb", "*"), new XAttribute("path", "*"),
                        new XAttribute("type", "Microsoft.Owin.Host.SystemWeb.OwinHttpHandler, Microsoft.Owin.Host.SystemWeb")))),
                runtime)).Save(Path.Combine(_site, "Web.config"));
            WebHost("start " + _site + " " + _port);
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri($"http://127.0.0.1:{_port}/"), Timeout = TimeSpan.FromSeconds(30) };
        }

        public HttpClient Client { get; }
        public string Licenses => _licenses.Uri.ToString().TrimEnd('/');

        private static XElement Setting(string key, string value) => new XElement("add", new XAttribute("key", key), new XAttribute("value", value));

        private static void WebHost(string arguments)
        {
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            using (var process = Process.Start(new ProcessStartInfo("bash", "webhost/webhost.sh " + arguments) { WorkingDirectory = root, UseShellExecute = false }))
                process.WaitForExit();
        }

        public void Dispose()
        {
            Client.Dispose();
            WebHost("stop " + _port);
            _licenses.Dispose();
            Directory.Delete(_site, true);
        }
    }

    public class HostedTests : IClassFixture<HostedSiteFixture>
    {
        private readonly HostedSiteFixture _site;
        public HostedTests(HostedSiteFixture site) { _site = site; }

        [Fact]
        public async Task UserWithoutTheAppLicenceIsRefusedOnClosedPaths()
        {
            Assert.Equal("app", await _site.Client.GetStringAsync("open"));
            var page = await _site.Client.GetAsync("page");
            Assert.Equal(HttpStatusCode.Forbidden, page.StatusCode);
            Assert.NotEqual("app", await page.Content.ReadAsStringAsync());
            var home = await _site.Client.GetAsync("home");
            Assert.Equal(HttpStatusCode.Redirect, home.StatusCode);
            // the catalog's TenantService error page (the licence stand-in's address here), with the page and the user
            Assert.StartsWith(_site.Licenses + "/Error/Unauthorized?pageref=http://127.0.0.1", home.Headers.Location.ToString());
            Assert.EndsWith("/home&userref=ann", home.Headers.Location.ToString());
            lock (_site.LicenceCalls)
            {
                Assert.NotEmpty(_site.LicenceCalls);
                Assert.All(_site.LicenceCalls, c => Assert.Contains(HostedSite.AppId.ToString() + " Bearer user-token", c));
            }
        }

        [Fact]
        public async Task ClaimsTransformationAddsTheBearerTokenToTheUser()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "claims");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "token-1");
            var claims = await (await _site.Client.SendAsync(request)).Content.ReadAsStringAsync();
            Assert.Contains("tenancy=contoso", claims);
            Assert.Contains("accessToken=token-1", claims);
        }
    }
}
