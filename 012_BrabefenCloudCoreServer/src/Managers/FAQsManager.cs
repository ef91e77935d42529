/*
 * Reads and writes FAQ entities through a repository that the service factory supplies under the
 * "core" key, and logs any storage exception to a trace source before rethrowing it. Every public
 * method runs synchronously and wraps its result in a completed task, so awaiting callers never
 * yield. Reads filter by IsActive or Id, and writes pass the entity straight to the repository.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Managers
{
    public class FAQsManager
    {
        private readonly ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;

        public FAQsManager(ICoreServiceFactory coreFactory)
        {
            Guard.ArgumentNotNull(coreFactory, "coreFactory");
            _factory = coreFactory;
            // The trace source is looked up by the "EntityStorageComponent" key and kept for the
            // catch blocks below.
            _logger = coreFactory.GetTraceManager()["EntityStorageComponent"];
        }

        public Task<IEnumerable<FAQ>> GetAsync(bool isViewAll, int numberofFAQs, bool includeDisabled = false)
        {
            IEnumerable<FAQ> result = null;
            IEntityRepository<FAQ> repository = ConfigureFAQRepository();

            // Active-only is the default; includeDisabled replaces this filter with null just
            // below, so no IsActive condition reaches FindWhere.
            var filterExpression = FilterBuilder.IsEqual("IsActive", true);
            try
            {
                if (includeDisabled)
                {
                    filterExpression = null;
                }
                // Trimming applies only when a positive count is asked for without isViewAll:
                // (false, 5) yields the five most recently modified FAQs, while (true, 5) or
                // (false, 0) yields every match, still newest first.
                if (!isViewAll && numberofFAQs > 0)
                    result = repository.FindWhere(filterExpression).OrderByDescending(a => a.LastModified).Take(numberofFAQs);
                else
                    result = repository.FindWhere(filterExpression).OrderByDescending(a => a.LastModified);
            }
            catch (Exception exception)
            {
                this._logger.TraceError(exception);
                // The bare throw keeps the original stack trace after logging.
                throw;
            }
            return Task.FromResult(result);
        }

        public Task<bool> EnableDisableFAQ(Guid id, bool isActive)
        {
            IEntityRepository<FAQ> repository = ConfigureFAQRepository();
            try
            {
                // SingleOrDefault gives null for an unknown id and throws if two rows share the
                // id; that exception is logged and rethrown below.
                FAQ faq = repository.FindWhere(FilterBuilder.IsEqual("Id", id)).SingleOrDefault();
                if (faq != null)
                {
                    faq.IsActive = isActive;
                    repository.Update(faq);
                    return Task.FromResult(true);
                }

            }
            catch (Exception exception)
            {
                this._logger.TraceError(exception);
                throw;
            }
            // False means no FAQ had the given id, and nothing was written.
            return Task.FromResult(false);
        }

        public Task<FAQ> GetAsync(Guid id)
        {
            Guard.ArgumentNotNull(id, "id");

            FAQ faq = null;
            try
            {
                IEntityRepository<FAQ> repository = ConfigureFAQRepository();
                IFilterExpression filterExpression = FilterBuilder.IsEqual("Id", id);
                faq = repository.FindWhere(filterExpression).SingleOrDefault();
            }
            catch (Exception exception)
            {
                this._logger.TraceError(exception);
                throw;
            }
            return Task.FromResult(faq);
        }

        public Task<FAQ> CreateAsync(FAQ faq)
        {
            Guard.ArgumentNotNull(faq, "faq");

            FAQ result = null;

            try
            {
                // The entity that the repository returns, not the argument, is handed back to the
                // caller.
                result = ConfigureFAQRepository().Add(faq);
            }
            catch (Exception exception)
            {
                this._logger.TraceError(exception);
                throw;
            }
            return Task.FromResult(result);
        }

        public Task<FAQ> UpdateAsync(FAQ faq)
        {
            FAQ result = null;
            Guard.ArgumentNotNull(faq, "faq");

            try
            {
                result = ConfigureFAQRepository().Update(faq);
            }
            catch (Exception exception)
            {
                this._logger.TraceError(exception);
                throw;
            }
            return Task.FromResult(result);
        }

        /// <summary>
        /// The repository is requested from the factory on every call rather than kept in a field.
        /// </summary>
        private IEntityRepository<FAQ> ConfigureFAQRepository()
        {
            return this._factory.GetRepository<FAQ>("core");
        }
    }
}
