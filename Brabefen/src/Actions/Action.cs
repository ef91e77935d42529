using System;
using System.Collections.Generic;
using System.Threading;
using Brabefen.Actions.Blocker;

namespace Brabefen.Actions
{
    public delegate void ActionOperationEventHandler(LogItem operation);

    public delegate void ActionLinkChangedEventHandler(string link);

    /// <summary>
    /// An operation run on selected nodes: Run calls RunBeforeAction, RunAction and RunAfterAction and reports
    /// each logged operation through OperationStarted/OperationFinished. While any of ActionBlockers blocks,
    /// CheckForAbort waits (up to BlockerTimeout) before the action goes on.
    /// </summary>
    public abstract class Action
    {
        private readonly List<IActionBlocker> m_blockers = new List<IActionBlocker>();
        private volatile bool m_abort;

        public event ActionOperationEventHandler OperationStarted;
        public event ActionOperationEventHandler OperationFinished;
        public event ActionLinkChangedEventHandler SourceLinkChanged;
        public event ActionLinkChangedEventHandler TargetLinkChanged;
        public event EventHandler OptionsChanged;

        public virtual ActionOptions Options { get; set; }

        public List<IActionBlocker> ActionBlockers
        {
            get { return m_blockers; }
        }

        public TimeSpan BlockerTimeout { get; set; } = TimeSpan.FromMinutes(5);

        public TimeSpan BlockerPollInterval { get; set; } = TimeSpan.FromSeconds(1);

        public void Run(IXMLAbleList source, IXMLAbleList target)
        {
            m_abort = false;
            RunBeforeAction(source, target);
            try
            {
                RunAction(source, target);
            }
            finally
            {
                RunAfterAction(source, target);
            }
        }

        public void Abort()
        {
            m_abort = true;
        }

        protected abstract void RunAction(IXMLAbleList source, IXMLAbleList target);

        protected virtual void RunBeforeAction(IXMLAbleList source, IXMLAbleList target)
        {
        }

        protected virtual void RunAfterAction(IXMLAbleList source, IXMLAbleList target)
        {
        }

        public bool CheckForAbort()
        {
            DateTime giveUp = DateTime.UtcNow + BlockerTimeout;
            while (!m_abort && DateTime.UtcNow < giveUp && m_blockers.Exists(b => b.IsBlocking))
                Thread.Sleep(BlockerPollInterval);
            return m_abort;
        }

        public void FireOperationStarted(LogItem operation)
        {
            var handler = OperationStarted;
            if (handler != null)
                handler(operation);
        }

        public event ActionOperationEventHandler OperationUpdated;

        public void FireOperationUpdated(LogItem operation)
        {
            var handler = OperationUpdated;
            if (handler != null)
                handler(operation);
        }

        /// <summary>Whether the action is offered for these selections.</summary>
        public virtual bool AppliesTo(IXMLAbleList sourceSelections, IXMLAbleList targetSelections)
        {
            return true;
        }

        /// <summary>Asks for the options before a run: through the action's IActionConfig class, if it has one.</summary>
        public virtual ConfigurationResult Configure(ref IXMLAbleList source, ref IXMLAbleList target)
        {
            IActionConfig config = ActionConfigAttribute.CreateConfig(GetType());
            return config == null ? ConfigurationResult.OK : config.Configure(new ActionConfigContext(this, new ActionContext(source, target)));
        }

        /// <summary>Whether there are target nodes and each stands for a record of a Metabase workspace.</summary>
        protected bool CheckNodeMetabaseConnectionExist(IXMLAbleList sourceSelections, IXMLAbleList targetSelections)
        {
            if (targetSelections == null || targetSelections.Count == 0)
                return false;
            foreach (object selection in targetSelections)
            {
                Brabefen.Explorer.ExplorerNode node = selection as Brabefen.Explorer.ExplorerNode;
                if (node == null || node.Record == null)
                    return false;
            }
            return true;
        }

        public void FireOperationFinished(LogItem operation)
        {
            var handler = OperationFinished;
            if (handler != null)
                handler(operation);
        }

        protected void FireSourceLinkChanged(string link)
        {
            var handler = SourceLinkChanged;
            if (handler != null)
                handler(link);
        }

        protected void FireTargetLinkChanged(string link)
        {
            var handler = TargetLinkChanged;
            if (handler != null)
                handler(link);
        }

        protected void FireOptionsChanged()
        {
            var handler = OptionsChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }

    /// <summary>An action with typed options.</summary>
    public abstract class Action<T> : Action where T : ActionOptions
    {
        private T m_options;

        public override ActionOptions Options
        {
            get { return ActionOptions; }
            set { ActionOptions = (T)value; }
        }

        public T ActionOptions
        {
            get
            {
                if (m_options == null)
                    m_options = Activator.CreateInstance<T>();
                return m_options;
            }
            set
            {
                m_options = value;
                FireOptionsChanged();
            }
        }
    }
}
