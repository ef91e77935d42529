/*
 * Provides create, count, lookup-by-id, delete and list operations for customer feedback records.
 * Each one forwards to a single repository, which is obtained once from the service factory under
 * the core namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Managers
{
    public class CustomerFeedbackManager
    {
        private IEntityRepository<CustomerFeedback> _feedbackRepos;

        public CustomerFeedbackManager(ICoreServiceFactory coreFactory)
        {
            _feedbackRepos = coreFactory.GetRepository<CustomerFeedback>(ApplicationConstants.DefaultNamespaces.core);
        }

        public Task<CustomerFeedback> CreateAsync(CustomerFeedback feedback)
        {
            // Add runs synchronously before a completed task is returned. Awaiting callers
            // therefore never yield, and any repository exception is thrown by this call itself
            // rather than through the task.
            return Task.FromResult<CustomerFeedback>(_feedbackRepos.Add(feedback));
        }

        public int GetCustomerFeedbackCount(IQueryOptions filter = null)
        {
            return _feedbackRepos.Count(filter);
        }

        public CustomerFeedback Get(Guid id)
        {
            // SingleOrDefault returns null when no record has this Id and throws
            // InvalidOperationException when more than one does.
            return _feedbackRepos.FindWhere(FilterBuilder.IsEqual("Id", id)).SingleOrDefault();
        }

        public bool Delete(CustomerFeedback feedback)
        {
            return _feedbackRepos.Delete(feedback);
        }

        public List<CustomerFeedback> GetAllCustomerFeedback(IQueryOptions filter = null)
        {
            return _feedbackRepos.FindWhere(filter).ToList();
        }
    }
}
