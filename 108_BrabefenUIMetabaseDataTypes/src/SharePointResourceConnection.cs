using System;
using System.Threading;

namespace Brabefen.UI.Metabase.DataTypes
{
    /// <summary>
    /// A SharePoint object (field, term set, external content type) that values refer to by ID and that is fetched from
    /// its server once, in the background or at once. FetchData sets the final status and calls FireResourceLoaded.
    /// </summary>
    internal abstract class SharePointResourceConnection<T> where T : class
    {
        private readonly object m_fetchLock = new object();
        private volatile SharePointResourceConnectionStatus m_status = SharePointResourceConnectionStatus.Unchecked;

        public event EventHandler ResourceLoaded;

        public SharePointResourceConnectionStatus ConnectionStatus
        {
            get { return m_status; }
            protected set { m_status = value; }
        }

        /// <summary>Fetches the resource: on a worker thread when bAsync, else before returning (after a fetch already running).</summary>
        public void Connect(bool bAsync)
        {
            ConnectionStatus = SharePointResourceConnectionStatus.Checking;
            if (bAsync)
                ThreadPool.QueueUserWorkItem(state => Fetch());
            else
                Fetch();
        }

        private void Fetch()
        {
            lock (m_fetchLock)
                FetchData();
        }

        protected abstract void FetchData();

        protected void FireResourceLoaded()
        {
            EventHandler handler = ResourceLoaded;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
