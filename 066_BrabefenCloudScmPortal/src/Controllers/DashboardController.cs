/*
 * Exposes tenant-scoped dashboard figures over Web API. Each endpoint except the settings one
 * follows the same path. It reads the current tenant from the factory's user-context provider,
 * asks a fresh DashboardData instance (or DashboardService for search terms) for the figures, and
 * returns them. On failure it writes the exception to both the shared Logger and the component
 * trace provider, then throws an OData exception with status 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.Cloud.Scm.Data;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    public class DashboardController : ApiController
    {
        private readonly ICoreServiceFactory _factory;
        /// <summary>
        /// Trace provider obtained once per controller under the "WebAppComponent" name and used
        /// alongside Logger.Instance in every catch block.
        /// </summary>
        private readonly ITraceEventProvider _logger;

        public DashboardController(ICoreServiceFactory factory)
        {
            _factory = factory;
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
        }

        [HttpGet]
        [Route("api/v1.0/Dashboard/ThresholdCount")]
        public Dictionary<string, long> GetFileAnalysisThresholdCount()
        {
            try
            {
                // The tenant comes from the caller's context on each request, never from the route
                // or query, so callers only see their own tenant's data.
                var tenantName = _factory.GetUserContextProvider().CurrentTenant;

                return new DashboardData().GetFileAnalysisThresholdCount(tenantName);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);

                // Rethrowing as an OData exception turns the failure into a 500 response carrying
                // this fixed message instead of the raw exception.
                throw WebErrorHandling.AsODataException("Unable to retrieve File Analysis Threshold Count", ex, HttpStatusCode.InternalServerError);
            }
        }

        [HttpGet]
        [Route("api/v1.0/Dashboard/LastJobAnalysisCount")]
        public Dictionary<string, string> GetLastJobAnalysisCount()
        {
            try
            {
                var tenantName = _factory.GetUserContextProvider().CurrentTenant;

                return new DashboardData().GetLastJobAnalysisCount(tenantName);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);

                throw WebErrorHandling.AsODataException("Unable to retrieve Last Job Analysis Count", ex, HttpStatusCode.InternalServerError);
            }
        }

        [HttpGet]
        [Route("api/v1.0/Dashboard/AnalysisJobs")]
        public IQueryable<FileAnalysisJobInfo> GetAnalysisJobs()
        {
            try
            {
                var tenantName = _factory.GetUserContextProvider().CurrentTenant;

                // AsQueryable wraps the already-loaded results, so any query options run over the
                // in-memory list.
                return new DashboardData().GetAnalysisJobs(tenantName).AsQueryable();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);

                throw WebErrorHandling.AsODataException("Unable to retrieve Analysis Jobs", ex, HttpStatusCode.InternalServerError);
            }
        }

        [HttpGet]
        [Route("api/v1.0/Dashboard/SearchTermsCount")]
        public IQueryable<List<SubQuestionsInfo>> GetSearchTermsCount()
        {
            try
            {
                var tenantName = _factory.GetUserContextProvider().CurrentTenant;

                // Search-term counts come from the business-logic DashboardService rather than the
                // data-layer DashboardData the other endpoints use.
                return new DashboardService().GetSearchTermsCount(tenantName).AsQueryable();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);

                throw WebErrorHandling.AsODataException("Unable to retrieve Search Terms Count", ex, HttpStatusCode.InternalServerError);
            }
        }

        [HttpGet]
        [Route("api/v1.0/Dashboard/SettingsData")]
        public Dictionary<string, string> GetSettingsData()
        {
            // Unlike the other endpoints this one has no try/catch and is not tenant-scoped. It
            // returns only the medium-risk score start and end settings, which the client can use
            // to band scores.
            return SettingHelper.GetSettingCollection(new[]
            {
                SystemSettingKey.MediumRiskScoreStart,
                SystemSettingKey.MediumRiskScoreEnd
            });
        }

        [HttpGet]
        [Route("api/v1.0/Dashboard/HighRiskSearchTerms")]
        public Dictionary<string, long> GetHighRiskSearchTerms()
        {
            try
            {
                var tenantName = _factory.GetUserContextProvider().CurrentTenant;

                return new DashboardData().GetHighRiskSearchTerms(tenantName);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);

                throw WebErrorHandling.AsODataException("Unable to retrieve High Risk Search Terms", ex, HttpStatusCode.InternalServerError);
            }
        }

        [HttpGet]
        [Route("api/v1.0/Dashboard/RiskScore/{scanSequence}")]
        public KeyValuePair<string, double> GetRiskScore(int scanSequence)
        {
            try
            {
                var tenantName = _factory.GetUserContextProvider().CurrentTenant;

                // scanSequence is bound from the route segment, so a request for RiskScore/3 asks
                // for the score of scan 3 in the current tenant.
                return new DashboardData().GetRiskScore(tenantName, scanSequence);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);

                throw WebErrorHandling.AsODataException("Unable to retrieve Risk Score", ex, HttpStatusCode.InternalServerError);
            }
        }

        [HttpGet]
        [Route("api/v1.0/Dashboard/ScanCount")]
        public int GetScanCount()
        {
            try
            {
                var tenantName = _factory.GetUserContextProvider().CurrentTenant;

                return new DashboardData().GetScanCount(tenantName);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                _logger.TraceError(ex);

                throw WebErrorHandling.AsODataException("Unable to retrieve Scan Count", ex, HttpStatusCode.InternalServerError);
            }
        }
    }
}
