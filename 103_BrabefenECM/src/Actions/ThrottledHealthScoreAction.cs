/*
 * Base for non-incremental actions that gate their run on a site health score check.
 * RunBeforeAction adds a blocker when the source or the target is a SharePoint list that supports
 * the server health monitor, RunAfterAction removes it, and _healthScoreBlocker carries it between
 * the two calls.
 */
using Brabefen.Actions;
using Brabefen.Actions.Blocker;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Actions.Migration.HealthScore;


namespace Brabefen.ECM.Actions
{
    /// <summary>
    /// Base class for actions that generate a fair amount of throttling and therefore initiate
    /// health score checks to help prevent Denial of Service conditions for other users with
    /// the same source or target
    /// </summary>
    public abstract class ThrottledHealthScoreAction<TOptions> : Action<TOptions>
        where TOptions : ActionOptions
    {
        private IActionBlocker _healthScoreBlocker;

        protected override void RunBeforeAction(IXMLAbleList source, IXMLAbleList target)
        {
            // A skipped check still fires a started/finished log pair so that the skip shows in
            // the log.
            if (NeitherSourceNorTargetSupportsHealthMonitor(source, target))
            {
                LogItem healthScoreLog = HealthScoreUtils.CreateHealthScoreCheckSkippedLogItem();
                FireOperationStarted(healthScoreLog);
                FireOperationFinished(healthScoreLog);
                return;
            }

            var context = new ActionContext(source, target);
            _healthScoreBlocker = HealthScoreUtils.CreateSiteHealthScoreBlocker(context);
            ActionBlockers.Add(_healthScoreBlocker);
        }

        private bool NeitherSourceNorTargetSupportsHealthMonitor(IXMLAbleList sources, IXMLAbleList targets)
        {
            bool isSourceSupportedForHealthMonitor = ContainsSharePointNodes(sources) &&
                                                     HealthScoreUtils.SupportsServerHealthMonitor(sources);
            bool isTargetSupportedForHealthMonitor = ContainsSharePointNodes(targets) &&
                                                     HealthScoreUtils.SupportsServerHealthMonitor(targets);

            // The blocker is added if either side qualifies; for example, a non-SharePoint source
            // with a supported SharePoint target still gets one.
            return !isSourceSupportedForHealthMonitor && !isTargetSupportedForHealthMonitor;
        }

        private bool ContainsSharePointNodes(IXMLAbleList nodes)
        {
            if (nodes == null || nodes.Count == 0)
            {
                return false;
            }

            // Only the first element decides whether the whole list is treated as SharePoint.
            return nodes[0] is SPNode;
        }

        protected override void RunAfterAction(IXMLAbleList source, IXMLAbleList target)
        {
            if (_healthScoreBlocker == null)
                return;

            // Clearing the field keeps a later run from removing a blocker it no longer owns.
            ActionBlockers.Remove(_healthScoreBlocker);
            _healthScoreBlocker = null;
        }
    }
}
