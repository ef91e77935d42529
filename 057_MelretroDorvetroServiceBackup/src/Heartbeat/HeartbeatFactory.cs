/*
 * Process-wide singleton that keeps at most one HeartbeatSender per management service name, with
 * names compared case-insensitively under the current culture. InstanceThread builds a sender and
 * creates its named thread but does not start it, so the caller must start SenderThread. It
 * returns null while a live sender already exists for that name, and it replaces a dead one.
 * GetBasicSender looks a sender up by name, and HintSenders calls HintSender on every pooled
 * sender.
 */
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Melretro.Dorvetro.Service.Backup.Heartbeat
{
    public sealed class HeartbeatFactory
    {
        public static readonly HeartbeatFactory Instance = new HeartbeatFactory();
        private readonly ConcurrentDictionary<string, HeartbeatSender> _HeartbeatPool;

        private HeartbeatFactory()
        {
            _HeartbeatPool = new ConcurrentDictionary<string, HeartbeatSender>(StringComparer.CurrentCultureIgnoreCase);
        }

        private HeartbeatSender GetInstance(ManagementServiceInfo info, ManualResetEvent stopHandle)
        {
            return new HeartbeatSender(info, stopHandle);
        }

        private string ThreadName(string serviceName)
        {
            return String.Format("HeartbeatBasicDataSender-{0}", serviceName);
        }

        public HeartbeatSender GetBasicSender(string name)
        {
            HeartbeatSender senderTask = null;
            // When no sender is stored under that name, senderTask stays null and null is
            // returned.
            _HeartbeatPool.TryGetValue(name, out senderTask);
            return senderTask;
        }

        public void HintSenders()
        {
            foreach (HeartbeatSender sender in _HeartbeatPool.Values)
            {
                sender.HintSender();
            }
        }

        internal HeartbeatSender InstanceThread(ManagementServiceInfo info, ManualResetEvent stopHandle)
        {
            HeartbeatSender senderTask = null;
            if (_HeartbeatPool.TryGetValue(info.Name, out senderTask))
            {
                // A thread that was created but never started also reports IsAlive as false, so
                // such a pooled sender is replaced as well.
                if (senderTask.SenderThread.IsAlive)
                {
                    //we have a sender running.
                    return null;
                }
                _HeartbeatPool.Remove(info.Name);
            }

            senderTask = GetInstance(info, stopHandle);

            // The thread is only created and named here; starting it is left to the caller of the
            // returned sender.
            senderTask.SenderThread = new Thread(senderTask.Start);
            senderTask.SenderThread.Name = ThreadName(info.Name);
            _HeartbeatPool.Add(info.Name, senderTask);
            return senderTask;
        }
    }
}
