using System.Linq;
using System.Web.Http;
using System.Web.Http.Filters;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.WebApi;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Portal.Controllers.ViewModels;
using Brabefen.Cloud.Scm.Portal.Models;
using Brabefen.ContentAnalysis.Common.ViewModels;

namespace Brabefen.Cloud.Scm.Portal
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config, ICoreServiceFactory factory)
        {
            config.Services.Add(typeof(IFilterProvider), new MxInjectableApiFilterProvider(factory));
            config.Filters.Add(new ValidateModelAttribute());
            config.MapHttpAttributeRoutes();

            ODataModelBuilder builder = new ODataConventionModelBuilder();
            builder.Namespace = "ScmService";
            builder.EntitySet<ProfileDto>("Profiles");
            builder.EntitySet<ProfileHistoryDto>("ProfileHistories");
            builder.EntitySet<RegexDto>("Regex");
            builder.EntitySet<SubQuestionDto>("SubQuestions");
            builder.EntitySet<SubQuestionDto>("SearchTermsOData");
            builder.EntityType<FileResult>();
            builder.EntitySet<SearchTermRegexDto>("SearchTermRegex");
            builder.EntitySet<ModelRegexDto>("ModelRegex");
            builder.EntitySet<CustomExpressionDto>("CustomExpressions");
            builder.EntitySet<SettingDto>("Settings");
            builder.EntitySet<FileDto>("Files");
            builder.EntitySet<AnalysisJobDto>("Jobs");
            builder.EntityType<Job>();
            // the controllers' Scm names of the DTOs joined to 034's (their key routes are named after them: GetProfileHistory, GetSetting)
            builder.EntityType<ProfileDto>().Name = "Profile";
            builder.EntityType<ProfileHistoryDto>().Name = "ProfileHistory";
            builder.EntityType<SubQuestionDto>().Name = "SubQuestion";
            builder.EntityType<SearchTermRegexDto>().Name = "SearchTermRegex";
            builder.EntityType<SettingDto>().Name = "Setting";

            ActionConfiguration changeMappingAction = builder.EntityType<ModelRegexDto>().Collection.Action("PostModelRegex");
            changeMappingAction.Parameter<int>("SearchTermId");
            changeMappingAction.Parameter<int>("RegexId");
            changeMappingAction.Parameter<int>("ModelRegexId");
            changeMappingAction.ReturnsCollection<bool>();

            config.Count().Filter().OrderBy().Expand().Select().MaxTop(null);
            config.MapODataServiceRoute("ODataRoute", "api/v1.0", builder.GetEdmModel());

            var xmlMediaTypeFormatter = config.Formatters.XmlFormatter.SupportedMediaTypes.FirstOrDefault(t => t.MediaType == "application/xml");
            config.Formatters.XmlFormatter.SupportedMediaTypes.Remove(xmlMediaTypeFormatter);
        }
    }
}
