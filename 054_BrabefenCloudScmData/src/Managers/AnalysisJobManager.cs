/*
 * Reads analysis job records for the current tenant through a repository obtained from the
 * injected core service factory. Each public call builds a fresh repository bound to whichever
 * tenant the tenant provider reports at that moment, then either lists or counts rows filtered by
 * the optional query options.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Scm.Data.Models;
using System.Collections.Generic;

namespace Brabefen.Cloud.Scm.Data.Managers
{
    public class AnalysisJobManager : DependencyInjectedObject
    {
        private ICoreServiceFactory _coreFactory;

        public AnalysisJobManager(ICoreServiceFactory factory)
            : base(factory, "EntityStorageComponent")
        {
            _coreFactory = factory;
        }

        private IEntityRepository<AnalysisJobInfo> ConfigureAnalysisJobRepository()
        {
            // The repository is resolved on every call rather than cached, so a tenant change
            // between calls is picked up by the next call.
            return _coreFactory.GetRepository<AnalysisJobInfo>(_coreFactory.GetTenantProvider().CurrentTenant, "ConnectionString");
        }

        public IEnumerable<AnalysisJobInfo> GetAnalysisJobs(IQueryOptions queryOptions = null)
        {
            return ConfigureAnalysisJobRepository().FindWhere(queryOptions);
        }

        public int GetAnalysisJobsCount(IQueryOptions queryOptions = null)
        {
            return ConfigureAnalysisJobRepository().Count(queryOptions);
        }
    }
}
