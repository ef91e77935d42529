/*
 * Drives the stages of a Volume Shadow Copy backup and restore through an AlphaVSS
 * IVssBackupComponents object supplied by the caller. Each stage starts a VSS async operation,
 * blocks in WaitForVssAsync, which polls once a second up to a configured timeout, then calls the
 * matching End method. The class keeps no state of its own, so the caller must pass the same
 * components object through the stages in the order VSS expects. Most stages wrap failures in
 * PBException with the original exception as inner cause, and the writer-facing stages then
 * inspect per-writer or per-component results and throw on the first failure found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Alphaleonis.Win32.Vss;
using Melretro.Dorvetro.Service.SmbMountService;
using Melretro.Dorvetro.Shared;
using System.Management.Automation;
using Melretro.Dorvetro.Service.Backup.VSS;

namespace Melretro.Dorvetro.Service.Backup.VSS
{
    internal static class VssUtility
    {
        /// <summary>
        /// Logs each requested writer by its known name, or as unknown if Constants.VssWriters has
        /// no entry for it, then enables writer classes and gathers their metadata. The whole list,
        /// unknown IDs included, is passed to EnableWriterClasses.
        /// </summary>
        internal static void GatherWriterMetadata(IVssBackupComponents vssBackup, List<Guid> enabledWriters)
        {
            Logger.Instance.Verbose("Enabled writers for gathering writer metadata:");
            foreach (Guid writerId in enabledWriters)
            {
                if (Constants.VssWriters.ContainsKey(writerId))
                {
                    Logger.Instance.Verbose(string.Format("{0} ({1})", Constants.VssWriters[writerId], writerId));
                }
                else
                {
                    Logger.Instance.Verbose(string.Format("Unknown writer ID {0}; cannot include this writer for gathering metadata!", writerId));
                }
            }

            vssBackup.EnableWriterClasses(enabledWriters.ToArray());

            try
            {
                using (IVssAsyncResult async = vssBackup.BeginGatherWriterMetadata(null, null))
                {
                    Logger.Instance.Debug("Gathering writer metadata...");
                    WaitForVssAsync(async);
                    vssBackup.EndGatherWriterMetadata(async);
                    Logger.Instance.Debug("Gathering writer metadata complete!");
                }
            }
            catch (Exception ex)
            {
                throw new PBException("A problem occurred gathering writer metadata.", ex);
            }
        }

        internal static void PrepareForBackup(IVssBackupComponents vssBackup)
        {
            try
            {
                using (IVssAsyncResult async = vssBackup.BeginPrepareForBackup(null, null))
                {
                    Logger.Instance.Debug("Preparing for backup...");
                    WaitForVssAsync(async);
                    vssBackup.EndPrepareForBackup(async);
                    Logger.Instance.Debug("Preparing for backup complete!");
                }
            }
            catch (Exception ex)
            {
                throw new PBException("A problem occurred preparing for backup.", ex);
            }
        }


        /// <summary>
        /// Gathers writer status and throws for the first writer in any state other than Stable,
        /// WaitingForBackupComplete or WaitingForFreeze. Failures in the async gather are wrapped
        /// with the original exception as inner cause, while a rejected writer state throws a
        /// PBException carrying only the writer name and state.
        /// </summary>
        internal static void GatherWriterStatus(IVssBackupComponents vssBackup)
        {
            try
            {
                using (IVssAsyncResult async = vssBackup.BeginGatherWriterStatus(null, null))
                {
                    Logger.Instance.Verbose("Gathering writer status...");
                    WaitForVssAsync(async);
                    vssBackup.EndGatherWriterStatus(async);
                    Logger.Instance.Verbose("Gathering writer status complete!");
                }
            }
            catch (Exception ex)
            {
                throw new PBException("A problem occurred gathering writer status", ex);
            }

            try
            {
                foreach (VssWriterStatusInfo statusInfo in vssBackup.WriterStatus)
                {

                    switch (statusInfo.State)
                    {
                        case VssWriterState.Stable:
                        case VssWriterState.WaitingForBackupComplete:
                        case VssWriterState.WaitingForFreeze:
                            Logger.Instance.Debug(string.Format("Status of writer {0}: {1}", statusInfo.Name, statusInfo.State));
                            break;

                        default:
                            throw new PBException(string.Format("Status of writer {0}: {1}", statusInfo.Name, statusInfo.State));
                    }
                }
            }
            finally
            {
                vssBackup.FreeWriterStatus();
            }
        }



        internal static void DoSnapshotSet(IVssBackupComponents vssBackup)
        {
            // The elapsed time is logged only on success, because a failure rethrows before Stop
            // is reached; for example, 12.3456 seconds is written as 12.346.
            Stopwatch watch = new Stopwatch();
            watch.Start();

            try
            {
                using (IVssAsyncResult async = vssBackup.BeginDoSnapshotSet(null, null))
                {
                    Logger.Instance.Debug("Doing snapshot set...");
                    WaitForVssAsync(async);
                    vssBackup.EndDoSnapshotSet(async);
                    Logger.Instance.Debug("Snapshot set complete!");
                }
            }
            catch (Exception ex)
            {
                throw new PBException("A problem occurred doing an snapshot set.", ex);
            }

            watch.Stop();
            Logger.Instance.Debug(string.Format("Time to do snapshot set: {0:0.000} seconds", watch.Elapsed.TotalSeconds));
        }

        /// <summary>
        /// Runs PreRestore, then reads every component of every writer and throws on the first
        /// non-empty PreRestoreFailureMsg. Once that throw happens, the remaining components are
        /// not visited.
        /// </summary>
        internal static void PreRestore(IVssBackupComponents vssRestore)
        {
            try
            {
                using (IVssAsyncResult async = vssRestore.BeginPreRestore(null, null))
                {
                    Logger.Instance.Debug("Preparing writers for restore (PreRestore)...");
                    WaitForVssAsync(async);
                    vssRestore.EndPreRestore(async);
                    Logger.Instance.Debug("PreRestore complete!");
                }
            }
            catch (Exception ex)
            {
                throw new PBException("A problem occurred doing a prerestore set.", ex);
            }

            foreach (IVssWriterComponents writerComponent in vssRestore.WriterComponents)
            {
                foreach (IVssComponent component in writerComponent.Components)
                {
                    // Each component is disposed as soon as its failure message has been read,
                    // including the one whose message causes the throw.
                    using (component)
                    {
                        string failureMsg = component.PreRestoreFailureMsg;
                        if (!string.IsNullOrEmpty(failureMsg))
                            throw new PBException(string.Format("Failure when preparing VSS writers for restore (PreRestore): {0}", failureMsg));
                    }
                }
            }
        }


        /// <summary>
        /// Unlike the other stages, any exception from the async PostRestore call is not wrapped in
        /// PBException and reaches the caller unchanged. Component failure messages are then
        /// checked in the same way as in PreRestore.
        /// </summary>
        internal static void PostRestore(IVssBackupComponents vssRestore)
        {
            using (IVssAsyncResult async = vssRestore.BeginPostRestore(null, null))
            {
                Logger.Instance.Debug("Notifying writers that restore is complete (PostRestore)...");
                WaitForVssAsync(async);
                vssRestore.EndPostRestore(async);
                Logger.Instance.Debug("PostRestore complete!");
            }

            foreach (IVssWriterComponents writerComponent in vssRestore.WriterComponents)
            {
                foreach (IVssComponent component in writerComponent.Components)
                {
                    using (component)
                    {
                        string failureMsg = component.PostRestoreFailureMsg;
                        if (!string.IsNullOrEmpty(failureMsg))
                            throw new PBException(string.Format("Failure when notifying restore is complete (PostRestore): {0}", failureMsg));
                    }
                }
            }
        }


        /// <summary>
        /// Polls IsCompleted before each one-second sleep, so an operation that has already
        /// finished returns at once and logs 0 secs. With a configured timeout of 30, the method
        /// makes at most 30 sleeps. When the counter reaches 30, the loop ends and
        /// VssTimeoutException is thrown without waiting any further.
        /// </summary>
        private static void WaitForVssAsync(IVssAsyncResult async)
        {
            int currentSecondsRunning = 0;
            int timeoutInSeconds = BackupServer.Instance.ServiceConfig.VssTimeoutInSeconds;
            do
            {
                if (async.IsCompleted)
                {
                    // AsyncState is the state object passed to the Begin call, which every caller
                    // here sets to null.
                    string message = string.Format("The vss operation was completed. The status is: {0} after {1} secs.", async.AsyncState, currentSecondsRunning);
                    Console.WriteLine(message);
                    Logger.Instance.Verbose(message);
                    return;
                }


                Thread.Sleep(TimeSpan.FromSeconds(1));
                currentSecondsRunning++;
            }
            while (currentSecondsRunning != timeoutInSeconds);

            throw new VssTimeoutException(string.Format("Timeout after waiting '{0}' secs for VSS async operation to complete", timeoutInSeconds));
        }
    }
}
