using System.Collections.Generic;
using System.Linq;
using Brabefen.Actions;
using Brabefen.Actions.Blocker;
using Brabefen.SharePoint.Adapters;

namespace Brabefen.SharePoint.Actions.Migration.HealthScore
{
    /// <summary>
    /// Throttling on SharePoint's server health score (0 = idle .. 10 = overloaded): while a source or target
    /// server reports a score at or above Threshold, the site blocker holds the action back.
    /// </summary>
    public static class HealthScoreUtils
    {
        public static int Threshold = 6;

        public static LogItem CreateHealthScoreCheckSkippedLogItem()
        {
            LogItem log = new LogItem("Server Health Check", "", "", "", ActionOperationStatus.Skipped);
            log.Information = "Health score throttling skipped: neither source nor target reports server health.";
            log.Details = log.Information;
            return log;
        }

        public static bool SupportsServerHealthMonitor(IXMLAbleList nodes)
        {
            return Adapters(nodes).Any(a => a.SupportsHealthMonitor);
        }

        public static IActionBlocker CreateSiteHealthScoreBlocker(ActionContext context)
        {
            return new SiteHealthScoreBlocker(Adapters(context.Source).Concat(Adapters(context.Target)).Where(a => a.SupportsHealthMonitor).ToList());
        }

        private static IEnumerable<SharePointAdapter> Adapters(IXMLAbleList nodes)
        {
            if (nodes == null)
                return Enumerable.Empty<SharePointAdapter>();
            return nodes.OfType<SPNode>().Select(n => n.Adapter).Where(a => a != null);
        }

        private class SiteHealthScoreBlocker : IActionBlocker
        {
            private readonly List<SharePointAdapter> m_adapters;

            public SiteHealthScoreBlocker(List<SharePointAdapter> adapters)
            {
                m_adapters = adapters;
            }

            public bool IsBlocking
            {
                get { return m_adapters.Any(a => a.GetServerHealthScore() >= Threshold); }
            }
        }
    }
}
