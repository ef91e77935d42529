using System;
using System.Collections.Generic;

using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Helper class for creating IPlatformSessions.
    /// Keeps track of any ContentRejectionHandlers that should be subscribed to
    /// any sessions that are created.
    /// Platforms that are not thread safe will have a cached session reused.
    /// By default each session creation will have a timeout and if the call to create session
    /// has not returned a session within the timeout an exception will be thrown.
    /// </summary>
    public class PlatformSessionFactory
    {
        private List<ContentRejectionHandler> _rejectionHandlers = new List<ContentRejectionHandler>();

        public IPlatform Platform { get; set; }
        public ICloudConnection Connection { get; set; }
        public TimeSpan TimeOut { get; set; }
        public IPlatformSession CachedSession { get; set; }
        public string AsUser { get; set; }

        private List<ContentRejectionHandler> RejectionHandlers
        {
            get { return _rejectionHandlers; }
        }

        public PlatformSessionFactory(IPlatform p, ICloudConnection c, TimeSpan t) : this(p, c, t, string.Empty)
        {
        }

        public PlatformSessionFactory(IPlatform p, ICloudConnection c, TimeSpan t, string asUser = "")
        {
            Platform = p;
            Connection = c;
            TimeOut = t;
            CachedSession = null;
            AsUser = asUser;
        }

        public void AddContentRejectionHandler(ContentRejectionHandler h)
        {
            if (!RejectionHandlers.Contains(h))
            {
                RejectionHandlers.Add(h);
            }
        }

        public IPlatformSession CreateSession()
        {

            if (Platform.IsThreadSafe && CachedSession != null)
            {
                return CachedSession;
            }

            System.Threading.Tasks.Task<IPlatformSession> session;
            if (!string.IsNullOrEmpty(AsUser))
            {
                session = Platform.CreateImpersonatedSessionAsync(Connection, AsUser);
            }
            else
            {
                session = Platform.CreateSessionAsync(Connection);
            }

            if (!session.Wait(TimeOut))
            {
                throw new PlatformException(string.Format("Platform Session Creation attempt timed out after {0} seconds.", TimeOut.TotalSeconds));
            }

            foreach (ContentRejectionHandler h in RejectionHandlers)
            {
                session.Result.OnContentRejected += h;
            }

            return session.Result;
        }
    }
}
