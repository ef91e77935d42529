/*
 * Shared owner of all heartbeat senders. StartSender creates a sender through the factory and
 * starts its thread. Every sender gets the same manual-reset stop event, so one Stop call ends all
 * their loops together.
 */
using System;
using System.Threading;
using Melretro.Dorvetro.Service.Backup.Heartbeat;
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Management;

namespace Melretro.Dorvetro.Service.Backup
{
    internal class HeartbeatManager : ThreadControl, IDisposable
    {
        #region Members

        private static readonly HeartbeatManager instance = new HeartbeatManager();
        /// <summary>
        /// Shared by every sender created here. Once set, it stays set, so a sender started later
        /// exits at its first wait.
        /// </summary>
        private readonly ManualResetEvent stopHandle = new ManualResetEvent(false);

        #endregion

        internal static HeartbeatManager Instance
        {
            get {  return instance;  }
        }

        #region Methods

        /// <summary>
        /// Start a new Basic HeartbeatSender
        /// </summary>
        /// <param name="info">Management service configuration</param>
        public void StartSender(ManagementServiceInfo info)
        {
            // The factory may return null, and then no thread is started.
            HeartbeatSender sender = HeartbeatFactory.Instance.InstanceThread(info, stopHandle);
            if(sender != null)
                sender.SenderThread.Start();
        }

        public HeartbeatSender GetSender(string managementServiceName)
        {
            // Lookup and hinting are handled entirely by HeartbeatFactory.
            return HeartbeatFactory.Instance.GetBasicSender(managementServiceName);
        }

        public void HintSenders()
        {
            HeartbeatFactory.Instance.HintSenders();
        }

        /// <summary>
        /// Stops all senders
        /// </summary>
        public override void Stop()
        {
            lock (stopHandle)
            {
                // The lock keeps overlapping Stop calls from interleaving the base stop and the
                // signal.
                base.Stop();
                stopHandle.Set();
            }
        }
        #endregion

        #region Dispose

        private bool disposed;
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the shared stop event only when called from Dispose(). Any later call does
        /// nothing.
        /// </summary>
        private void Dispose( bool disposing )
        {
            if( !disposed )
            {
                if( disposing )
                {
                    if( stopHandle != null )
                    {
                        stopHandle.Close();
                    }
                }
                disposed = true;
            }
        }

        #endregion

        #region Destructor

        /// <summary>Class destructor</summary>
        ~HeartbeatManager()
        {
            Dispose( false );
        }

        #endregion
    }
}
