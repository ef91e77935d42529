using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Principal;
using System.Web.Http.Dispatcher;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Scm.Portal;
using Brabefen.Cloud.Scm.Portal.App_Start;
using Brabefen.ContentAnalysis.Utility;
using CloudWeb.Tests;
using Microsoft.Owin.Hosting;
using Microsoft.Practices.Unity;
using Owin;
using Xunit;

namespace ScmPortal.Tests
{
    /// <summary>The portal's own Startup, on-prem (the Settings table's "Mode", read through the recording provider), self-hosted
    /// on 127.0.0.1; the test plays IIS's Windows authentication and hands Web API the portal's assembly.</summary>
    public sealed class ScmPortalHost : IDisposable
    {
        private readonly IDisposable _app;
        private readonly IDisposable _origins;

        public ScmPortalHost()
        {
            var originsUrl = $"http://127.0.0.1:{TestHost.FreePort()}/";
            _origins = WebApp.Start(originsUrl, app => app.Run(ctx => ctx.Response.WriteAsync("[\"http://127.0.0.1:8066\"]")));
            RecordingFactory.Reset(Tables.Of("SettingID,KeyName,KeyValue,Remarks", Settings(originsUrl).Select((s, i) => new object[] { i + 1, s.Key, s.Value, "" }).ToArray()));
            var startup = new Startup();
            UnityConfig.GetConfiguredContainer().RegisterInstance<IAssembliesResolver>(new PortalAssembly());
            Url = $"http://127.0.0.1:{TestHost.FreePort()}/";
            _app = WebApp.Start(Url, app =>
            {
                app.Use((ctx, next) => { ctx.Request.User = new WindowsPrincipal(WindowsIdentity.GetCurrent()); return next(); });
                startup.Configuration(app);
            });
            Client = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(20) };
        }

        public static Dictionary<string, string> Settings(string originsUrl) => new Dictionary<string, string>
        {
            ["Mode"] = "OnPrem",
            ["Log4NetAppender"] = "FileSystem",
            ["LogLevel"] = "ALL",
            ["RegexTimeout"] = "1000",
            ["LicenseDTO"] = "",
            ["AuthThumbprint"] = "",
            ["BrabefenOriginUri"] = originsUrl + "api/v1.0/origins",
            ["ScmService"] = "http://127.0.0.1:8066/api/v1.0/",
            ["ContentAnalysisResultsService"] = "http://127.0.0.1:9/results",
            ["FileUploadServiceUri"] = "http://127.0.0.1:10/upload",
        };

        public string Url { get; }
        public HttpClient Client { get; }
        public ICoreServiceFactory Factory => UnityConfig.GetConfiguredContainer().Resolve<ICoreServiceFactory>();

        public void Dispose()
        {
            Client.Dispose();
            _app.Dispose();
            _origins.Dispose();
        }

        private class PortalAssembly : IAssembliesResolver
        {
            public ICollection<Assembly> GetAssemblies() => new[] { typeof(Startup).Assembly, typeof(Microsoft.AspNet.OData.ODataController).Assembly };
        }
    }

    [CollectionDefinition("Portal", DisableParallelization = true)]
    public class PortalCollection : ICollectionFixture<ScmPortalHost> { }

    [Collection("Portal")]
    public class StartupTests
    {
        private readonly ScmPortalHost _host;

        public StartupTests(ScmPortalHost host) { _host = host; }

        [Fact]
        public void OnPremStartServesTheApiToTheWindowsUser()
        {
            Assert.True(SettingHelper.IsOnPremMode());
            var user = _host.Client.GetStringAsync("api/v1.0/users/current").Result;
            Assert.Contains(WindowsIdentity.GetCurrent().Name, user);
        }
    }
}
