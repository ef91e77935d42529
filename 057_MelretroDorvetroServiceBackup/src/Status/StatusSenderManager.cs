/*
 * A process-wide singleton that owns one StatusSender thread per management service, matched by
 * name without regard to case. StartSender keeps a sender whose thread is still alive; otherwise
 * it replaces that sender with a new one on a new thread. Stop asks each sender to stop and waits
 * for it before stopping itself. Both paths lock the sender list, so a start cannot interleave
 * with a shutdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Shared.Service;

namespace Melretro.Dorvetro.Service.Backup.Status
{
    /// <summary>
    /// Manager for status senders.
    /// </summary>
    internal class StatusSenderManager : ThreadControl, IDisposable
    {
        #region Fields

        private static readonly StatusSenderManager instance = new StatusSenderManager();
        /// <summary>
        /// Also serves as the lock object; it holds at most one entry per name because StartSender
        /// removes a dead sender before adding its replacement.
        /// </summary>
        private readonly List<StatusSender> containedSenders = new List<StatusSender>();
        private bool disposed;

        #endregion Fields

        #region StatusSenderManager members

        internal static StatusSenderManager Instance
        {
            get { return instance; }
        }

        private StatusSenderManager()
        {

        }

        /// <summary>
        /// Starts the sender.
        /// </summary>
        /// <param name="info">The management service information.</param>
        public void StartSender(ManagementServiceInfo info)
        {
            lock (containedSenders)
            {
                // SingleOrDefault throws if two senders share a name, which the remove-before-add
                // rule in this method prevents.
                StatusSender managementServiceSender = containedSenders.SingleOrDefault(
                    s => s.ManagementServiceInfo.Name.Equals(info.Name, StringComparison.InvariantCultureIgnoreCase));
                if (managementServiceSender != null)
                {
                    if (managementServiceSender.SenderThread.IsAlive)
                    {
                        return;
                    }

                    containedSenders.Remove(managementServiceSender);
                }

                managementServiceSender = new StatusSender(info);
                // This thread is not marked as a background thread, so it keeps the process alive
                // until Stop ends it.
                managementServiceSender.SenderThread = new Thread(managementServiceSender.Start);
                managementServiceSender.SenderThread.Name = String.Format("StatusSender-{0}", info.Name);
                managementServiceSender.SenderThread.Start();
                containedSenders.Add(managementServiceSender);

            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public override void Stop()
        {
            lock (containedSenders)
            {
                foreach (StatusSender sender in containedSenders)
                {
                    sender.Stop();
                    // Senders are stopped one at a time, each waited on in 100 ms steps; a sender
                    // blocked while waiting for statuses returns within ConsumerLockWaitTime
                    // seconds.
                    while (!sender.Stopped)
                    {
                        Thread.Sleep(TimeSpan.FromMilliseconds(100));
                    }
                }
                base.Stop();
            }
        }

        #endregion StatusSenderManager members

        #region IDisposable members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This class owns nothing that needs releasing, so Dispose only records that it has run.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                }
                disposed = true;
            }
        }

        ~StatusSenderManager()
        {
            Dispose(false);
        }

        #endregion IDisposable members
    }
}
