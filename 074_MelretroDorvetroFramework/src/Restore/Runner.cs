/*
 * Submits a restore built from stored job history records to a JobRunner, then turns the runner's
 * per-item log events into log entries and user-facing messages. Submit loads the jobs named in a
 * comma-separated id list, registers a new Job wrapping the runner, subscribes
 * OperationEventHandler and StatusChanged, and then starts the run. OperationEventHandler logs
 * each item at a level chosen by its status and, depending on IsInPlaceRestore and the item's
 * text, appends selected problems to operationMessages. The same list also collects errors caught
 * in Submit. EnsureContext keeps a SharePoint site and web open for a target URL, reopening them
 * only when the URL falls outside them.
 */
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.Jobs;
using Brabefen.Jobs.Actions;
using Brabefen.Jobs.Options;
using Microsoft.SharePoint.Administration;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Melretro.Dorvetro.Framework.Restore
{
    /// <summary>
    /// Class for asynchronously running a single restore job
    /// </summary>
    public class Runner
    {
        public const string JobNamePrefix = "Selective_Restore_Manager";

        private const int TOTAL_PHASES = 2;

        private const string PHASE_1_NAME = "Preparing Actions";
        private const string PHASE_2_NAME = "Run Actions";
        private const int DEFAULT_QUEUE_IDLE_TIMEOUT = 60; // One minute

        /// <summary>
        /// Runs Framework.Initialize once per application domain, before the first Runner is
        /// created or a static field is used. Reading the const JobNamePrefix does not trigger it,
        /// because a const value is compiled into the caller.
        /// </summary>
        static Runner()
        {
            Melretro.Dorvetro.Framework.Framework.Initialize();
        }

        #region Properties

        /// <summary>
        /// boolean to keep track whether current restore is "in place" or not.
        /// </summary>
        public bool IsInPlaceRestore { get; set; }

        #endregion

        #region Fields

        internal static int MAX_WORK_THREADS = 1;

        internal static object singletonLock = new object();
        internal static object singletonWorkerLock = new object();

        /// A list with all operation messages to show in the end.
        public List<OperationMessage> operationMessages = new List<OperationMessage>();

        #endregion

        /// <summary>
        /// Submits a restore job.
        /// </summary>
        /// <param name="jobHistoryIdList">Job history id list.</param>
        /// <param name="runAsUserName">Name of run as user.</param>
        /// <param name="onInit">On init.</param>
        /// <param name="onComplete">On complete.</param>
        /// <param name="emailList">Email list.</param>
        /// <param name="server">Server.</param>
        /// <param name="sourceDesc">Source desc.</param>
        /// <param name="targetDesc">Target desc.</param>
        public void Submit(string jobHistoryIdList, string runAsUserName, string onInit, string
            onComplete, string emailList, SPServer server, string sourceDesc, string targetDesc)
        {
            // Any failure during setup or run start is logged and added to operationMessages as an
            // Error with the exception message, and is not rethrown. A caller learns of it only by
            // reading that list.
            try
            {
                //used to refresh connections to each sp server
                Settings.RefreshActiveConnections();

                // RemoveEmptyEntries drops blanks from stray commas: "12,,34," yields two ids,
                // "12" and "34".
                Logger.Instance.Verbose("Preparing job for execution");

                //set up and checks
                string[] jobHistoryIDArray = jobHistoryIdList.Split(new string[] { "," },
                    StringSplitOptions.RemoveEmptyEntries);

                Job[] jobInfoCollection = Melretro.Dorvetro.Framework.Framework.GetJobHistoryStore().GetJobs(jobHistoryIDArray).ToArray();

                // Only the JobID of each loaded record is copied, so ids with no stored record add
                // nothing here.
                StringCollection job2CopyIDs = new StringCollection();
                foreach (Job jobInfo in jobInfoCollection)
                {
                    job2CopyIDs.Add(jobInfo.JobID);
                }

                JobCollection jobCollection = new JobCollection(Melretro.Dorvetro.Framework.Framework.GetJobHistoryStore());
                JobRunner jobRunner = new JobRunner(jobInfoCollection);

                jobRunner.ActionOptions = new JobRunnerOptions();
                // Run-as is switched on only for a non-empty name, so null or "" leaves the
                // default JobRunnerOptions identity.
                if (!String.IsNullOrEmpty(runAsUserName))
                {
                    jobRunner.ActionOptions.RunAsUserName = true;
                    jobRunner.ActionOptions.UserName = runAsUserName;
                }

                Logger.Instance.Verbose("Establishing initial execution environment.");

                // The new Job is added and Update is called before the run starts, so the
                // collection holds the job before any events arrive.
                Job job = new Job(jobRunner, job2CopyIDs, null);

                jobCollection.Add(job);
                jobCollection.Update();

                // Handlers are attached before Run so that events raised during the run reach
                // them. The same handler serves finished and updated operations.
                jobRunner.OperationFinished += OperationEventHandler;
                jobRunner.OperationUpdated += OperationEventHandler;
                jobRunner.StatusChanged += StatusChanged;

                jobRunner.Run(null, null);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("An error occurred running the job.", ex);
                operationMessages.Add(new OperationMessage(0, string.Format("An error occurred running the job.{0}{1}", Environment.NewLine, ex.Message), OperationMessageLevel.Error));
            }
        }

        /// <summary>
        /// Statuses the changed.
        /// </summary>
        /// <param name="status">The status.</param>
        public void StatusChanged(ActionStatus status)
        {
            switch (status)
            {
                case ActionStatus.Completed:
                    {
                        break;
                    }
                case ActionStatus.Cancelling:
                    {
                        break;
                    }
                case ActionStatus.IDLE:
                    {
                        break;
                    }
                case ActionStatus.Paused:
                    {
                        break;
                    }
                case ActionStatus.Running:
                    {
                        break;
                    }
                case ActionStatus.ShuttingDown:
                    {
                        break;
                    }
                case ActionStatus.ShutDown:
                    {
                        break;
                    }
                case ActionStatus.StartingUp:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Builds a message from the item and its status, logs it at a level chosen by status, and
        /// adds only selected problems to operationMessages. A null item, or any exception here,
        /// lands in the catch below. It is logged as a warning and added as an Error message rather
        /// than reaching the runner.
        /// </summary>
        public void OperationEventHandler(LogItem item)
        {
            //Messages to logs should be those log items that are not success. Ad logs
            //for more details, for when a problem occurs.

            try
            {
                // This base text is kept for statuses that the switch does not list (ActionIDLE,
                // ActionRunning, Aborted, Cancelled) and is prefixed for the rest.
                string log = item.ToString() + " \n Log type: " + item.Status + ".";

                switch (item.Status)
                {
                    case ActionOperationStatus.Success:
                        log = "The restore request was completed for the element '" + item.ItemName + "'.\n" + log;
                        break;
                    case ActionOperationStatus.Missing:
                        log =
                            "A restore problem occurred. The element '" + item.ItemName +
                            "' to restore is missing on the source backupset.\n" + log;
                        break;
                    case ActionOperationStatus.TargetMissing:
                        log = "A restore problem occurred. The target location is not available or is missing.\n" + log;
                        break;
                    case ActionOperationStatus.Skipped:
                        log = "A restore problem occurred. The element '" + item.ItemName +
                              "' was skipped on the restore.\n " + log;
                        break;
                    case ActionOperationStatus.NoLicense:
                        log = "A restore problem occurred. The element '" + item.ItemName +
                              "' skipped because a license problem was detected.\n " + log;
                        break;
                    case ActionOperationStatus.Warning:
                        log = "A restore problem occurred. A warning was detected on the restore of the element '" +
                              item.ItemName + "'.\n " + log;
                        break;
                    case ActionOperationStatus.Failure:
                        // When the item text has the URL hint, it is replaced by the
                        // site-collection message. The original item text is then lost, and only
                        // the prefix below is added.
                        if (log.Contains("Verify that you have typed the URL correctly"))
                        {
                            log =
                                "The in place restore operation could not be completed because a site collection with the same name already exists in the current Web Application";
                        }
                        log = "The restore for the element '" + item.ItemName + "' an element failed. \n" + log;
                        break;
                }

                // These statuses go to the verbose log only and never become operation messages.
                if (item.Status == ActionOperationStatus.Success ||
                    item.Status == ActionOperationStatus.ActionIDLE ||
                    item.Status == ActionOperationStatus.ActionRunning ||
                    item.Status == ActionOperationStatus.Aborted ||
                    item.Status == ActionOperationStatus.Cancelled)
                {
                    Logger.Instance.Verbose(log);
                }
                else if (item.Status == ActionOperationStatus.Failure ||
                         item.Status == ActionOperationStatus.Missing ||
                         item.Status == ActionOperationStatus.TargetMissing)
                {
                    // This throw is caught by this method's own catch. That catch logs a warning
                    // and records the message as an Error operation message.
                    if (item.Exception != null && item.Details != null && item.Details.StartsWith("   at Brabefen.Actions.XMLAbleList.CreateIXMLAbleList"))
                    {
                        throw new Exception("The in-place restore operation could not be completed because a site collection with the same name already exists in the current Web Application.");
                    }

                    //Details only start with this line when the exception is internal. When this happens,
                    //the status indicates an error, but it is actually a missing parent.
                    if (!String.IsNullOrEmpty(item.Details) &&
                        item.Details.StartsWith("   at Brabefen.SharePoint.Adapters.OM.Helper") &&
                        item.Information != null &&
                        item.Information.Equals("Exception: The selected content database does not exist in the object model. The new site collection cannot be added to it."))
                    {
                        // This exact detail and information pair is logged at Info level with no
                        // operation message.
                        Logger.Instance.Info(log, item.Exception);
                    }
                    else
                    {
                        Logger.Instance.Warn(log, item.Exception);

                        // An Error message is added only when both ItemName and Information are
                        // set, the item is not "Tasks", and the information is not a duplicate-key
                        // error. A null Information therefore yields a warning in the log only.
                        if (item.ItemName != null &&
                            item.Information != null
                            && !item.ItemName.Equals("Tasks")
                            && !item.Information.Contains("An item with the same key has already been added"))
                        {
                            operationMessages.Add(new OperationMessage(0, log, OperationMessageLevel.Error));
                        }
                    }
                }
                else if (item.Status == ActionOperationStatus.Warning)
                {
                    Logger.Instance.Info(log);

                    // A Warning message needs non-null Information that lacks both filtered
                    // fragments. The check uses Contains, so a fragment anywhere in the text
                    // suppresses the message.
                    if (item.Information != null &&
                        !item.Information.Contains("ML-SPCT-ROS: The content type") &&
                        !item.Information.Contains("Mapped template"))
                    {
                        operationMessages.Add(new OperationMessage(0, log, OperationMessageLevel.Warning));
                    }
                }
                else if (item.Status == ActionOperationStatus.Skipped ||
                         item.Status == ActionOperationStatus.NoLicense)
                {

                    // During an in-place restore, skipped or unlicensed items are logged at Info
                    // level only. Otherwise they are warnings and may become Error messages.
                    if (IsInPlaceRestore)
                    {
                        Logger.Instance.Info(log);
                    }
                    else

                    {
                        Logger.Instance.Warn(log);

                        // The comparison with "Target already exists" is exact and case-sensitive,
                        // while the health-check filter matches any ItemName containing that text.
                        if (item.ItemName != null && !item.ItemName.Contains("Server Health Check Skipped") && item.Information != null && item.Information != "Target already exists")
                        {
                            operationMessages.Add(new OperationMessage(0, log, OperationMessageLevel.Error));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("An exception ocurred validating a log item.", ex);
                operationMessages.Add(new OperationMessage(0, string.Format("An exception ocurred validating a log item.{0}{1}", Environment.NewLine, ex.Message), OperationMessageLevel.Error));
            }
        }

        //for restore selective runner
        private void EnsureContext(ref Microsoft.SharePoint.SPSite targetSite, ref Microsoft.SharePoint.SPWeb targetWeb, string targetUrl)
        {
            if (targetSite == null || !targetUrl.ToLower().StartsWith(targetSite.Url.ToLower()))
            {
                // The web is closed before its site, since the web was opened from that site.
                if (targetWeb != null)
                {
                    targetWeb.Close();
                    targetWeb.Dispose();
                    targetWeb = null;
                }
                if (targetSite != null)
                {
                    targetSite.Close();
                    targetSite.Dispose();
                    targetSite = null;
                }
                // SPSite.OpenWeb() with no argument returns the web matching the URL given to the
                // constructor, so a new site also brings a web for targetUrl.
                targetSite = new Microsoft.SharePoint.SPSite(targetUrl);
                targetWeb = targetSite.OpenWeb();
            }
            // Runs after the site check so that targetSite is non-null when OpenWeb(targetUrl) is
            // called.
            if (targetWeb == null || !targetUrl.ToLower().StartsWith(targetWeb.Url.ToLower()))
            {
                if (targetWeb != null)
                {
                    targetWeb.Close();
                    targetWeb.Dispose();
                    targetWeb = null;
                }
                targetWeb = targetSite.OpenWeb(targetUrl);
            }
        }
    }
}
