using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Licensing.Middleware;
using Microsoft.Practices.Unity;
using Owin;
using Xunit;

namespace CloudWeb.Tests
{
    public class LicensingTests
    {
        private static readonly Guid AppId = Guid.NewGuid();

        /// <summary>The app behind the permissions middleware, for a signed-in user with the given roles.</summary>
        private static TestHost Host(BrabefenAppPermissionsOptions options, Guid[] roles, string licenseUrl = "http://127.0.0.1:9/")
        {
            var catalog = new Fake<IServiceCatalogProvider>().On("GetService", i => new ServiceCatalog { Name = (string)i.Arguments[0], Url = licenseUrl });
            var config = new Fake<IConfigurationManager>().On("GetSetting", i => "http://127.0.0.1:9/");
            return OwinTests.Host(app =>
            {
                app.Use((ctx, next) =>
                {
                    var claims = new List<Claim> { new Claim("tenancy", "contoso"), new Claim(ClaimTypes.Name, "ann"), new Claim("client_id", "portal"), new Claim("access_token", "user-token") };
                    claims.AddRange(Array.ConvertAll(roles, r => new Claim(ClaimTypes.Role, r.ToString())));
                    Thread.CurrentPrincipal = ctx.Request.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Application"));
                    return next();
                });
                app.UseBrabefenAppPermissions(options);
                app.Run(ctx => ctx.Response.WriteAsync("app"));
            }, c => { c.RegisterInstance(catalog.Object); c.RegisterInstance(config.Object); });
        }

        // A refusal answers 403 or redirects only where the service's Web.config denies anonymous users the path;
        // outside the ASP.NET host every path is open, so refused requests go on here (refusals: HostedTests).
        [Fact]
        public async Task LicenceServiceIsAskedForTheAppWithTheUsersToken()
        {
            var asked = new List<string>();
            using (var licenses = new TestHost(app => app.Run(ctx =>
            {
                asked.Add(ctx.Request.Uri.PathAndQuery + " " + ctx.Request.Headers["Authorization"]);
                ctx.Response.ContentType = "application/json";
                return ctx.Response.WriteAsync("{\"IsAllowed\":false}");
            })))
            {
                var options = new BrabefenAppPermissionsOptions(null) { DoAppPermissionsCheck = true, AppId = AppId, UseDefaultRedirect = false };
                using (var host = Host(options, new Guid[0], licenses.Uri.ToString()))
                {
                    Assert.Equal("app", await host.Client.GetStringAsync("api/service-version"));
                    Assert.Empty(asked);
                    await host.Client.GetStringAsync("home");
                    var call = Assert.Single(asked);
                    Assert.Contains(AppId.ToString(), call);
                    Assert.Contains("user-token", call);
                }
            }
            Assert.Throws<Exception>(() => new AppBuilderStub().UseBrabefenAppPermissions(new BrabefenAppPermissionsOptions(null) { DoAppPermissionsCheck = true }));
        }

        private class AppBuilderStub : Microsoft.Owin.Builder.AppBuilder { }
    }
}
