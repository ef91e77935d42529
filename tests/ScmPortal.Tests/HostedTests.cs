using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using CloudWeb.Tests;
using Owin;
using Xunit;

namespace ScmPortal.Tests
{
    /// <summary>The portal as README starts it (webhost/webhost.sh: nginx -> fastcgi-mono-server4) on a copy of its site whose
    /// connection string names the recording provider (in this assembly, beside the portal's) and the Settings table's rows.</summary>
    public sealed class HostedPortal : IDisposable
    {
        private readonly string _root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(HostedPortal).Assembly.Location), "../../../.."));
        private readonly string _site = Path.Combine(Path.GetTempPath(), "scm-site-" + Guid.NewGuid().ToString("N"));
        private readonly int _port = TestHost.FreePort();
        private readonly TestHost _origins = new TestHost(app => app.Run(ctx => ctx.Response.WriteAsync("[\"http://127.0.0.1:8066\"]")));

        public HostedPortal()
        {
            var site = Path.Combine(_root, "066_BrabefenCloudScmPortal");
            Directory.CreateDirectory(Path.Combine(_site, "bin"));
            Directory.CreateDirectory(Path.Combine(_site, "Views/Default"));
            foreach (var file in Directory.GetFiles(Path.Combine(site, "bin")))
                File.Copy(file, Path.Combine(_site, "bin", Path.GetFileName(file)));
            File.Copy(typeof(HostedPortal).Assembly.Location, Path.Combine(_site, "bin", Path.GetFileName(typeof(HostedPortal).Assembly.Location)));
            File.Copy(Path.Combine(site, "Global.asax"), Path.Combine(_site, "Global.asax"));
            File.Copy(Path.Combine(site, "Views/Default/Index.aspx"), Path.Combine(_site, "Views/Default/Index.aspx"));
            var settings = $"Data Source=127.0.0.1;Mode=OnPrem;Log4NetAppender=FileSystem;LogLevel=ALL;AuthThumbprint=;ScmService=http://127.0.0.1:{_port}/api/v1.0/;BrabefenOriginUri={_origins.Uri}api/v1.0/origins;ContentAnalysisResultsService=http://127.0.0.1:9/results";
            var config = Regex.Replace(File.ReadAllText(Path.Combine(site, "Web.config")), "<add name=\"ScmDb\"[^>]*>",
                $"<add name=\"ScmDb\" connectionString=\"{settings}\" providerName=\"ScmPortal.Tests.Recording\" />");
            config = config.Replace("</connectionStrings>", "</connectionStrings>\n  <system.data><DbProviderFactories><add name=\"Recording\" invariant=\"ScmPortal.Tests.Recording\" description=\"test\" type=\"ScmPortal.Tests.RecordingFactory, ScmPortal.Tests\" /></DbProviderFactories></system.data>");
            File.WriteAllText(Path.Combine(_site, "Web.config"), config);
            Assert.Equal(0, WebHost($"start \"{_site}\" {_port}"));
            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_port}/"), Timeout = TimeSpan.FromSeconds(60) };
        }

        public HttpClient Client { get; }

        private int WebHost(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("bash", "webhost/webhost.sh " + arguments) { WorkingDirectory = _root, UseShellExecute = false }))
            {
                process.WaitForExit(60000);
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            WebHost("stop " + _port);
            _origins.Dispose();
            Directory.Delete(_site, true);
        }
    }

    public class HostedTests : IClassFixture<HostedPortal>
    {
        private readonly HostedPortal _host;

        public HostedTests(HostedPortal host) { _host = host; }

        [Fact]
        public void TheHostedSiteStartsOnPremAndAnswersApiRoutesAndTheIndexPage()
        {
            Assert.Contains("\"fullName\":\"Brabefen.Cloud.Scm.Portal,", _host.Client.GetStringAsync("api/v1.0/AppInfo/BuildVersion").Result);
            var date = _host.Client.GetAsync("api/v1.0/Utility/Date").Result;
            Assert.Equal(HttpStatusCode.OK, date.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, _host.Client.GetAsync("api/v1.0/NoSuchThing").Result.StatusCode);
            var page = _host.Client.GetAsync("").Result;
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("<h1>Scm Portal</h1>", page.Content.ReadAsStringAsync().Result);
        }
    }
}
