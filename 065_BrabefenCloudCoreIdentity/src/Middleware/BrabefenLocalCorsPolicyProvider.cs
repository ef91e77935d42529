/*
 * Builds one CORS policy per provider instance that allows any method and header. Its origins are
 * the scheme-and-authority of the RedirectUrl of every registered Application whose RedirectUrl is
 * not "oob". The origin list and its refresh deadline are static and so shared by all instances.
 * They are refreshed at most every 15 minutes, or whenever the list is empty, and only on requests
 * where the per-request container is enabled. Each refresh replaces the shared list from the
 * database and then copies it into a new policy for this instance under a lock; requests receive the
 * current policy object.
 */
namespace Brabefen.Cloud.Core.Identity.Middleware
{
    using Brabefen.Cloud.Core.Identity.Models;
    using Microsoft.Owin;
    using Microsoft.Owin.Cors;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Cors;
    using Server.Interfaces;
    using Server.Storage;

    /// <summary>
    /// Provides cors policies to apply to cors middlware.  Policies built on the fly per request to preserve dynamic configuration.
    /// </summary>
    public class BrabefenLocalCorsPolicyProvider : ICorsPolicyProvider
    {
        /// <summary>
        /// Static, so every instance and thread sees one origin list.
        /// </summary>
        private static ConcurrentBag<string> _originCache = new ConcurrentBag<string>();
        private static readonly object _originCacheLock = new object();
        /// <summary>
        /// Starts at load time, so the first qualifying request always refreshes.
        /// </summary>
        private static DateTime _nextOriginUpdate = DateTime.UtcNow;
        private CorsPolicy _policy;
        private object _policyChangeLock = new object();

        public BrabefenLocalCorsPolicyProvider()
        {
            _policy = new CorsPolicy
            {
                AllowAnyMethod = true,
                AllowAnyHeader = true
            };
        }

        /// <summary>
        /// Returns the cors policy for this request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public Task<CorsPolicy> GetCorsPolicyAsync(IOwinRequest request)
        {
            IOwinContext context = request.Context;

            // Without the dependency-injection middleware no refresh happens, and the policy is
            // returned as last built, with no origins before any refresh.
            if (context.IsDependencyContainerSupported())
            {
                //Component re-use causes variable problem without this
                if (_nextOriginUpdate <= DateTime.UtcNow || _originCache == null || _originCache.Count == 0 || _policy.Origins.Count == 0)
                {
                    var logger = context.GetCoreServiceFactory().GetTraceEventProvider("IdentityComponent");

                    try
                    {
                        // Example: a refresh at 10:00 sets the deadline to 10:15; a request at
                        // 10:14 reuses the list and one at 10:15 refreshes it. An empty database
                        // result forces a refresh on every request.
                        UpdateOriginCache(logger);

                        ApplyOrigins(_policy, logger);

                        _nextOriginUpdate = DateTime.UtcNow.AddMinutes(15);
                    }
                    catch (Exception e)
                    {
                        if (logger!=null)
                        {
                            logger.TraceError(e);
                        }


                        // The deadline is not moved on failure, so the next request tries again.
                        throw;
                    }

                }
            }

            return Task.FromResult(_policy);
        }

        public Task<CorsPolicy> GetCorsPolicyAsync(IOwinRequest request, System.Threading.CancellationToken cancellationToken)
        {
            return GetCorsPolicyAsync(request);
        }

        private void ApplyOrigins(CorsPolicy policy, ITraceEventProvider logger)
        {
            // An empty cache leaves the policy's previous origins in place.
            if (_originCache == null || _originCache.Count == 0)
            {
                if (logger!=null)
                {
                    logger.TraceError("Origins could not be retrieved from database server. Warning - using potentially stale origin cache values.");
                }

                return;
            }

            // A new policy is filled under one lock and then swapped in, so concurrent refreshes do not
            // interleave their adds and readers never see a policy being changed.
            lock (_policyChangeLock)
            {
                var updated = new CorsPolicy
                {
                    AllowAnyMethod = true,
                    AllowAnyHeader = true
                };
                lock (_originCacheLock)
                {
                    foreach (var origin in _originCache)
                    {
                        updated.Origins.Add(origin);
                    }
                }
                _policy = updated;
            }
        }

        private void UpdateOriginCache(ITraceEventProvider logger)
        {
            var db = HttpContext.Current.GetOwinContext().GetCoreServiceFactory().GetRepository<Application>("core");
            var origins = db.FindWhere(FilterBuilder.IsNotEqual(nameof(Application.RedirectUrl), "oob"));
            var cache = new List<string>();

            foreach (var app in origins)
            {
                try
                {
                    var authority = new Uri(app.RedirectUrl).GetLeftPart(UriPartial.Authority);
                    cache.Add(authority);
                }
                catch (UriFormatException e)
                {
                    // A malformed RedirectUrl drops only that application's origin.
                    logger.TraceError($"Failed to add authority for app {app.Name} to CORS origin cache due to uri format exception with message: {e.Message}. Cache will be built without this value.");
                }
                catch (Exception e)
                {
                    logger.TraceError($"Failed to add authority for app {app.Name} to CORS origin cache.  Exception message: {e.Message}. Cache will be built without this value.");
                }
            }

            // The shared bag is drained item by item, because ConcurrentBag has no Clear method on
            // this framework.
            lock (_originCacheLock)
            {
                string o; //This is our trash holder
                while (!_originCache.IsEmpty)
                {
                    _originCache.TryTake(out o);
                }

                // Duplicate authorities from several applications are kept as separate entries.
                foreach (var origin in cache)
                {
                    _originCache.Add(origin);
                }
            }
        }
    }
}
