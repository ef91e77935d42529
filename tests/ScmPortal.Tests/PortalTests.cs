using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Scm.Portal;
using Brabefen.ContentAnalysis.Utility;
using CloudWeb.Tests;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.WebApi;
using Owin;
using Xunit;

namespace ScmPortal.Tests
{
    /// <summary>The portal's Web API as WebApiConfig.Register sets it up, self-hosted on 127.0.0.1.</summary>
    [Collection("Database")]
    public class PortalTests
    {
        private class PortalAssembly : IAssembliesResolver
        {
            public ICollection<Assembly> GetAssemblies() => new[] { typeof(WebApiConfig).Assembly, typeof(Microsoft.AspNet.OData.ODataController).Assembly };
        }

        private static TestHost Host(string userName)
        {
            var user = new Fake<IUserContextProvider>().On("UserName", i => userName).On("CurrentTenant", i => "Brabefen");
            var factory = new Fake<ICoreServiceFactory>().On("GetUserContextProvider", i => user.Object);
            var container = new UnityContainer();
            container.RegisterInstance(factory.Object);
            container.RegisterType<Brabefen.Cloud.Audit.IAuditServiceFactory, Brabefen.Cloud.Audit.AuditFactory>();
            return new TestHost(app =>
            {
                var config = new HttpConfiguration();
                config.Services.Replace(typeof(IAssembliesResolver), new PortalAssembly());
                config.DependencyResolver = new UnityDependencyResolver(container);
                WebApiConfig.Register(config, factory.Object);
                app.UseWebApi(config);
            });
        }

        [Fact]
        public void UsersCurrentAnswersTheCallersName()
        {
            using (var host = Host("BRABEFEN\\ann"))
            {
                var response = host.Client.GetAsync("api/v1.0/users/current").Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("BRABEFEN\\\\ann", response.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void ODataModelServesTheControllersEntitySets()
        {
            using (var host = Host("ann"))
            {
                var metadata = host.Client.GetAsync("api/v1.0/$metadata").Result.Content.ReadAsStringAsync().Result;
                foreach (var set in new[] { "Profiles", "ProfileHistories", "Regex", "SubQuestions", "SearchTermsOData", "SearchTermRegex", "ModelRegex", "Settings", "Files", "Jobs" })
                    Assert.Contains($"EntitySet Name=\"{set}\"", metadata);
                Assert.Contains("Action Name=\"PostModelRegex\" IsBound=\"true\"", metadata);
            }
        }

        private static void SetServices()
        {
            SettingHelper.Properties = new ConcurrentDictionary<string, string>
            {
                ["Mode"] = "OnPrem",
                ["ScmService"] = "http://127.0.0.1:8/api/v1.0/",
                ["ContentAnalysisResultsService"] = "http://127.0.0.1:9/results",
                ["FileUploadServiceUri"] = "http://127.0.0.1:10/upload"
            };
        }

        [Fact]
        public void OriginsListTheServicesThePortalCalls()
        {
            SetServices();
            using (var host = Host("ann"))
                Assert.Equal("[\"http://127.0.0.1:8\",\"http://127.0.0.1:9/results\"]", host.Client.GetStringAsync("api/v1.0/origins").Result);
        }

        [Fact]
        public void OnPremDiscoveryListsTheServiceSettingsAndThePortalAsTenantService()
        {
            SetServices();
            using (var host = Host("ann"))
            {
                var catalog = host.Client.GetStringAsync("api/service-discovery-onprem").Result;
                Assert.Contains("\\\"name\\\":\\\"FileUploadServiceUri\\\", \\\"url\\\":\\\"http://127.0.0.1:10/upload\\\"", catalog);
                Assert.Contains("\\\"name\\\":\\\"TenantService\\\", \\\"url\\\":\\\"http://127.0.0.1:8/\\\"", catalog);
            }
        }

        [Fact]
        public void CheckProfileExistsSeesOnlyProfilesVisibleToTheCaller()
        {
            SetServices();
            RecordingFactory.Procedures["proc_GetProfileList"] = new[] { "@TenantID" };
            using (var host = Host("ann"))
            {
                foreach (var (title, exists) in new[] { ("Finance", "true"), ("Legal", "false") })
                {
                    RecordingFactory.Reset(Tables.Of("ProfileID,Title,Visibility,CreatedBy",
                        new object[] { 5, "Finance", 2, "bob" }, new object[] { 6, "Legal", 1, "bob" }));
                    Assert.Equal(exists, host.Client.GetStringAsync($"api/v1.0/ProfileDetails/CheckProfileExists/{title}/0").Result);
                    Assert.Equal("Brabefen", Tables.Only("proc_GetProfileList").Value("@TenantID"));
                }
            }
        }
    }
}
