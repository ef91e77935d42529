/*
 * Configures Web API for the service. It adds a filter provider built from the supplied factory
 * and a global model-validation filter, enables CORS with a policy that depends on the deployment
 * mode, and maps attribute routes. It then declares OData entity sets, bound functions and actions
 * on one builder, turns them into an EDM model and publishes that model under a single route
 * prefix. Finally it removes application/xml from the XML formatter's advertised media types.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.WebApi;
using Brabefen.ContentAnalysis.Common.DataContract;
using Brabefen.ContentAnalysis.Common.ViewModels;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Filters;
using System.Web.Http.Tracing;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;

namespace Brabefen.ContentAnalysis.CloudAuthentication
{
    public static class WebApiConfig
    {
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        public static void Register(HttpConfiguration config, ICoreServiceFactory factory)
        {
            //Basic Api filter for validating the data in the model
            config.Services.Add(typeof(IFilterProvider), new MxInjectableApiFilterProvider(factory));
            // Adding the filter to config.Filters applies model validation to every action under
            // this configuration, separately from the filters the injectable provider supplies.
            config.Filters.Add(new ValidateModelAttribute());

            if (SettingHelper.IsOnPremMode()) // allow CORS when Desktop app connects to web service
                config.EnableCors(new System.Web.Http.Cors.EnableCorsAttribute("*", "*", "*") { SupportsCredentials = true });
            else
                config.EnableCors(new System.Web.Http.Cors.EnableCorsAttribute("*", "*", "*"));

            //Enable attribute support
            config.MapHttpAttributeRoutes();

            // The convention builder infers keys and properties from each DTO type, and each
            // entity set name becomes a URL segment under the prefix; for example, Logs is served
            // at api/v1.1/Logs.
            ODataModelBuilder builder = new ODataConventionModelBuilder();
            builder.EntitySet<AnalysisJobDetailDto>("ResultsOData");
            builder.EntitySet<SeverityDetailDto>("SeverityDetailOData");
            builder.EntitySet<TenantJobsDto>("TenantJobs");
            builder.EntitySet<LogsDto>("Logs");
            // ServerDto comes from a controller view-model namespace rather than the shared data
            // contracts, so it is written fully qualified.
            builder.EntitySet<ResultsService.Controllers.ViewModel.ServerDto>("Server");
            builder.EntitySet<ServerActivityDto>("ServerActivities");
            builder.EntitySet<SettingDto>("Settings");
            builder.EntitySet<ProfileDto>("Profiles");
            builder.EntitySet<ProfileHistoryDto>("ProfileHistories");
            builder.EntitySet<CustomExpressionDto>("CustomExpressions");
            builder.EntitySet<TenantFilesDto>("TenantFiles");
            builder.EntitySet<SubQuestionDto>("SubQuestions");
            builder.EntitySet<RegexDto>("Regex");
            builder.EntitySet<SearchTermRegexDto>("SearchTermRegex");
            builder.EntitySet<ModelRegexDto>("ModelRegex");
            builder.EntitySet<TagDto>("Tags");
            builder.EntitySet<TagResultDto>("TagResult");
            builder.EntitySet<CorpusDto>("Corpus");
            builder.EntitySet<TenantwiseJobsDto>("TenantwiseJobs");
            builder.EntitySet<FileRetentionDto>("Retention");
            builder.EntitySet<FileMatchesDto>("FileMatches");

            // SaveContent is unbound, so it is not attached to any entity set, and it receives its
            // CorpusItemAnswersDto items under the parameter name CorpusTagging.
            builder.Action("SaveContent").Returns<System.Web.Http.IHttpActionResult>().CollectionParameter<CorpusItemAnswersDto>("CorpusTagging");

            // This is the namespace of the resulting model, so operation names are qualified with
            // it, as in CAService.FileTags.
            builder.Namespace = "CAService";

            // FileTags is a function bound to the Tags collection: it takes an int id and yields
            // TagDto items from the Tags set.
            FunctionConfiguration fileTagsMethodBinding = builder.EntityType<TagDto>().Collection.Function("FileTags");
            fileTagsMethodBinding.Parameter<int>("id");
            fileTagsMethodBinding.ReturnsCollectionFromEntitySet<TagDto>("Tags");

            // Unlike the other functions, TagReportDetail returns a single ReportDetailDto from
            // the TagResultDetail set instead of a collection.
            FunctionConfiguration detailFunctionBinding = builder.EntityType<TagResultDto>().Collection.Function("TagReportDetail");
            detailFunctionBinding.Parameter<int>("id");
            detailFunctionBinding.ReturnsFromEntitySet<ReportDetailDto>("TagResultDetail");

            FunctionConfiguration tagProfilesMethodBinding = builder.EntityType<ProfileDto>().Collection.Function("TagProfiles");
            tagProfilesMethodBinding.Parameter<int>("id");
            tagProfilesMethodBinding.ReturnsCollectionFromEntitySet<ProfileDto>("Profiles");

            // This lets clients use $expand on the SearchTerms property of TagDto.
            builder.EntityType<TagDto>().Expand("SearchTerms");

            // These are actions bound to the TenantJobs collection; they return existing sets even
            // though their names start with Get.
            builder.EntityType<TenantJobsDto>().Collection.Action("GetPendingJobs").ReturnsCollectionFromEntitySet<TenantJobsDto>("TenantJobs");
            // Although it is bound to TenantJobs, this action returns TenantwiseJobsDto items from
            // the TenantwiseJobs set.
            builder.EntityType<TenantJobsDto>().Collection.Action("GetTenantWiseJobs").ReturnsCollectionFromEntitySet<TenantwiseJobsDto>("TenantwiseJobs");
            builder.EntityType<SubQuestionDto>().Collection.Action("GetDefaultSearchterms").ReturnsCollectionFromEntitySet<SubQuestionDto>("SubQuestions");
            // JobId and Status are both declared as strings, and the result is declared as a
            // collection of bool.
            ActionConfiguration suspendResumeAction = builder.EntityType<TenantJobsDto>().Collection.Action("PostSuspendResume");
            suspendResumeAction.Parameter<string>("JobId");
            suspendResumeAction.Parameter<string>("Status");
            suspendResumeAction.ReturnsCollection<bool>();

            // RestartServer takes four string parameters and declares no return type.
            ActionConfiguration restartServerAction = builder.EntityType<ResultsService.Controllers.ViewModel.ServerDto>().Collection.Action("RestartServer");
            restartServerAction.Parameter<string>("Domain");
            restartServerAction.Parameter<string>("Username");
            restartServerAction.Parameter<string>("Password");
            restartServerAction.Parameter<string>("IpAddress");

            // The three int ids passed to this action relate a search term, a regex and a
            // ModelRegex entry.
            ActionConfiguration changeMappingAction = builder.EntityType<ModelRegexDto>().Collection.Action("PostModelRegex");
            changeMappingAction.Parameter<int>("SearchTermId");
            changeMappingAction.Parameter<int>("RegexId");
            changeMappingAction.Parameter<int>("ModelRegexId");
            changeMappingAction.ReturnsCollection<bool>();

            // JobSubmit takes a tenant job id as a string and returns a single Guid.
            ActionConfiguration jobSubmitAction = builder.EntityType<TenantJobsDto>().Collection.Action("JobSubmit");
            jobSubmitAction.Parameter<string>("tenantJobId");
            jobSubmitAction.Returns<System.Guid>();


            // Web API routes
            var oDataRoute = "ODataRoute";
            // Every entity set and operation declared above is reached under this one prefix.
            var oDataPrefix = "api/v1.1";
            var edmModel = builder.GetEdmModel();
            // The model is built from the builder's state at this point, so any declaration made
            // after GetEdmModel would not appear in the route.
            config.MapODataServiceRoute(oDataRoute, oDataPrefix, edmModel);

            // Only application/xml is removed; any other media types the XML formatter lists stay.
            // If the type is absent, FirstOrDefault yields null and the Remove call changes
            // nothing.
            var type = config.Formatters.XmlFormatter.SupportedMediaTypes.FirstOrDefault(t => t.MediaType == "application/xml");
            config.Formatters.XmlFormatter.SupportedMediaTypes.Remove(type);
        }
    }
}
