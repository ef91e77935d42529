using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Identity.Middleware;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.DataProtection;
using System.Security.Claims;
using Microsoft.Practices.Unity;
using Owin;
using Xunit;

namespace CloudWeb.Tests
{
    public class OwinTests
    {
        /// <summary>The ASP.NET host's data protection (machine key): the self-host's default (DPAPI) is missing from Mono.</summary>
        private class MachineKeyProtection : IDataProtectionProvider
        {
            public IDataProtector Create(params string[] purposes) => new Protector { Purposes = purposes };
            private class Protector : IDataProtector
            {
                public string[] Purposes;
                public byte[] Protect(byte[] data) => System.Web.Security.MachineKey.Protect(data, Purposes);
                public byte[] Unprotect(byte[] data) => System.Web.Security.MachineKey.Unprotect(data, Purposes);
            }
        }

        private class Marker : IDisposable
        {
            public bool Disposed;
            public void Dispose() => Disposed = true;
        }

        /// <summary>A pipeline that starts with the per-request container (as the web services' Startup does).</summary>
        internal static TestHost Host(Action<IAppBuilder> pipeline, Action<IUnityContainer> register = null, Action<IUnityContainer> perRequest = null)
        {
            var root = new UnityContainer();
            var trace = new Fake<ITraceEventProvider>().Object;
            root.RegisterInstance<ITraceEventProvider>(trace);
            root.RegisterInstance<ITraceManager>(new Fake<ITraceManager>().On("Item", i => trace).Object);
            register?.Invoke(root);
            return new TestHost(app =>
            {
                app.SetDataProtectionProvider(new MachineKeyProtection());
                app.UseBrabefenDependencyInjection(new BrabefenDependencyInjectionOptions(app, () =>
                {
                    var child = root.CreateChildContainer();
                    perRequest?.Invoke(child);
                    return Task.FromResult(child);
                }));
                pipeline(app);
            });
        }

        [Fact]
        public async Task DependencyInjectionGivesEachRequestItsContainerAndDisposesIt()
        {
            var markers = new List<Marker>();
            using (var host = Host(app => app.Run(ctx => ctx.Response.WriteAsync(ctx.GetCoreServiceFactory().Resolve<Marker>().GetHashCode().ToString())),
                perRequest: c => { var m = new Marker(); markers.Add(m); c.RegisterInstance(m); }))
            {
                var first = await host.Client.GetStringAsync("a");
                var second = await host.Client.GetStringAsync("b");
                Assert.Equal(2, markers.Count);
                Assert.Equal(new[] { markers[0].GetHashCode().ToString(), markers[1].GetHashCode().ToString() }, new[] { first, second });
                Assert.All(markers, m => Assert.True(m.Disposed));
            }
        }

        [Fact]
        public async Task CorrelationIdIsKeptOrCreatedAndAnswered()
        {
            using (var host = Host(app => app.UseBrabefenCorrelationBehavior().Run(ctx => ctx.Response.WriteAsync(ctx.Request.Headers["x-mcs-correlation"]))))
            {
                var fresh = await host.Client.GetAsync("x");
                var id = fresh.Headers.GetValues("x-mcs-correlation").Single();
                Assert.True(Guid.TryParse(id, out _));
                Assert.Equal(id, await fresh.Content.ReadAsStringAsync());
                var given = new HttpRequestMessage(HttpMethod.Get, "x") { Headers = { { "x-mcs-correlation", "abc-123" } } };
                Assert.Equal("abc-123", (await host.Client.SendAsync(given)).Headers.GetValues("x-mcs-correlation").Single());
            }
        }

        [Fact]
        public async Task ApiResponsesAreNotCached()
        {
            using (var host = Host(app => app.UseBrabefenCacheBehavior().Run(ctx => ctx.Response.WriteAsync("ok"))))
            {
                var api = await host.Client.GetAsync("api/v1.0/things");
                Assert.Equal(new[] { "no-cache", "no-store" }, api.Headers.CacheControl.ToString().Split(',').Select(s => s.Trim()).OrderBy(s => s));
                Assert.Null((await host.Client.GetAsync("home")).Headers.CacheControl);
            }
        }

        [Fact]
        public async Task DiscoveryListsTheActiveServicesOfTheCatalog()
        {
            var catalog = new Fake<IServiceCatalogProvider>().On("GetServiceCatalog", i => new List<ServiceCatalog>
            {
                new ServiceCatalog { Name = "JobsService", Url = "http://127.0.0.1:1/jobs", IsActive = true, ServiceVersion = "2.1" },
                new ServiceCatalog { Name = "OldService", Url = "http://127.0.0.1:1/old", IsActive = false },
            });
            using (var host = Host(app => app.UseBrabefenDiscovery().Run(ctx => ctx.Response.WriteAsync("next")),
                c => c.RegisterInstance(catalog.Object)))
            {
                Assert.Equal("{\"serviceCatalog\":[{\"name\":\"JobsService\", \"url\":\"http://127.0.0.1:1/jobs\", \"version\":\"2.1\"}]}",
                    await host.Client.GetStringAsync("api/service-discovery"));
                Assert.Equal("next", await host.Client.GetStringAsync("api/other"));
            }
        }

        [Fact]
        public async Task LogoutSignsOutAndRedirectsToTheIdentityService()
        {
            using (var host = Host(app => app.UseBrabefenAuth(new BrabefenAuthOptions(app) { AuthorizationLogOutUri = new Uri("http://127.0.0.1:9/Account/Logout") })
                .Run(ctx => ctx.Response.WriteAsync("next"))))
            {
                var response = await host.Client.GetAsync("auth/logout");
                Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
                Assert.Equal($"http://127.0.0.1:9/Account/Logout?ReturnUrl=http://127.0.0.1:{host.Uri.Port}", response.Headers.Location.ToString());
                Assert.Equal("next", await host.Client.GetStringAsync("api/things"));
            }
        }

        [Fact]
        public async Task CodeFlowSignsInKeepsTheRefreshTokenInACookieAndRefreshes()
        {
            BrabefenAuthOptions options = null;
            var grants = new List<string>();
            using (var identity = new TestHost(app => app.Run(async ctx =>
            {
                var form = await ctx.Request.ReadFormAsync();
                grants.Add(form["grant_type"] + ":" + (form["code"] ?? form["refresh_token"]));
                var token = form["grant_type"] == "authorization_code"
                    ? new TicketDataFormat(options.GetDataProtector()).Protect(new AuthenticationTicket(
                        new ClaimsIdentity(new[] { new Claim("session", Guid.NewGuid().ToString()), new Claim(ClaimTypes.Name, "ann") }, "Bearer"), new AuthenticationProperties()))
                    : "new-" + form["refresh_token"];
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync($"{{\"access_token\":\"{token}\",\"refresh_token\":\"r{grants.Count}\",\"expires_in\":3600}}");
            })))
            using (var host = Host(app =>
            {
                options = new BrabefenAuthOptions(app) { TokenUri = new Uri(identity.Uri, "token"), ClientId = "portal-client-0001" };
                app.UseBrabefenAuth(options).Run(ctx => ctx.Response.WriteAsync("next"));
            }))
            {
                var page = new Uri(host.Uri, "page").ToString();
                var signIn = await host.Client.GetAsync("auth/redirect?code=c1&state=" + Uri.EscapeDataString(page));
                Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);
                Assert.Equal(page, signIn.Headers.Location.ToString());
                var cookies = signIn.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]).ToList();
                Assert.Equal(new[] { "heisenberg" + host.Uri.Port, "nonce" + host.Uri.Port }, cookies.Select(c => c.Split('=')[0]));
                Assert.DoesNotContain(cookies, c => c.Contains("r1"));

                var refresh = new HttpRequestMessage(HttpMethod.Get, "auth/refresh") { Headers = { { "Cookie", string.Join("; ", cookies) } } };
                Assert.Equal("{\"access_token\":\"new-r1\"}", await (await host.Client.SendAsync(refresh)).Content.ReadAsStringAsync());
                Assert.Equal(new[] { "authorization_code:c1", "refresh_token:r1" }, grants);
            }
        }

        [Fact]
        public async Task TokenAnswersTheAccessTokenOfTheSignInCookie()
        {
            using (var host = Host(app =>
            {
                // as the cookie identity validator hands on a signed-in user's access token
                app.Use((ctx, next) => { if (ctx.Request.Headers["Cookie"] != null) ctx.Environment["mx-access-token-from-cookie"] = "cookie-token"; return next(); });
                app.UseBrabefenAuth(new BrabefenAuthOptions(app)).Run(ctx => ctx.Response.WriteAsync("next"));
            }))
            {
                var signedIn = new HttpRequestMessage(HttpMethod.Get, "auth/token") { Headers = { { "Cookie", ".AspNet.Application=x" } } };
                Assert.Equal("{\"access_token\":\"cookie-token\"}", await (await host.Client.SendAsync(signedIn)).Content.ReadAsStringAsync());
                Assert.Equal("", await host.Client.GetStringAsync("auth/token"));
            }
        }

        [Fact]
        public async Task VersionAnswersTheBuildOfTheServiceLibrary()
        {
            // Outside the ASP.NET host the application path is empty: the library is read from bin/ of the working folder.
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "version-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(folder, "bin"));
            var library = typeof(BrabefenVersionOptions).Assembly;
            System.IO.File.Copy(library.Location, System.IO.Path.Combine(folder, "bin", "Service.dll"));
            var previous = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = folder;
                using (var host = Host(app => app.UseBrabefenVersion(new BrabefenVersionOptions(app, "Service.dll")).Run(ctx => ctx.Response.WriteAsync("next"))))
                {
                    var version = Newtonsoft.Json.Linq.JObject.Parse(await host.Client.GetStringAsync("api/service-version"));
                    Assert.Equal(library.GetName().Version.ToString(), (string)version["buildVersion"]);
                    Assert.Equal(library.FullName, (string)version["fullName"]);
                    Assert.Equal("next", await host.Client.GetStringAsync("api/other"));
                }
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                System.IO.Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task UsagePostsSendTheMetricToTelemetry()
        {
            var telemetry = new Fake<Brabefen.Cloud.Telemetry.ITelemetryServiceClient>();
            var metric = Guid.NewGuid();
            using (var host = Host(app => app.UseBrabefenUsageData(new BrabefenUsageOptions(app, telemetry.Object, Guid.NewGuid())).Run(ctx => ctx.Response.WriteAsync("next"))))
            {
                var sent = await host.Client.PostAsync("api/usage", new StringContent($"{{\"MetricId\":\"{metric}\"}}"));
                Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
                Assert.Equal(metric, Assert.Single(telemetry.Calls, c => c.Method.Name == "SendEvent").Arguments[0]);
                var bad = await host.Client.PostAsync("api/usage", new StringContent("{}"));
                Assert.Equal(HttpStatusCode.InternalServerError, bad.StatusCode);
                Assert.Equal("next", await host.Client.GetStringAsync("api/usage"));
                var other = await host.Client.PostAsync("api/reports?from=/api/usage", new StringContent("{}"));
                Assert.Equal("next", await other.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task CorsPolicyAllowsTheOriginsTheIdentityServiceLists()
        {
            using (var origins = new TestHost(app => app.Run(ctx => ctx.Response.WriteAsync("[\"http://portal.test\"]"))))
            using (var host = Host(app => app.UseCors(new CorsOptions
            {
                PolicyProvider = new BrabefenCorsPolicyProvider(new BrabefenCorsProviderOptions { OriginUrl = origins.Uri + "api/v1.0/origins" })
            }).Run(ctx => ctx.Response.WriteAsync("ok"))))
            {
                Func<string, Task<HttpResponseMessage>> preflight = origin => host.Client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "api/things")
                    { Headers = { { "Origin", origin }, { "Access-Control-Request-Method", "GET" } } });
                var allowed = await preflight("http://portal.test");
                Assert.Equal("http://portal.test", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.False((await preflight("http://evil.test")).Headers.Contains("Access-Control-Allow-Origin"));
            }
        }
    }
}
