/*
 * Backs up one named service application through the SharePoint backup/restore console. The
 * constructor registers a full backup request for Farm\Shared Services\Shared Services
 * Applications\<name>, finds that node in the backup tree and makes the request active. Run then
 * builds the operation and device through SPObjectsFactory, prunes the tree to the chosen
 * application, drives the phases, writes the XML and releases the console request in a finally
 * block. RetrieveServiceAppsForBackup opens its own configuration-only request to list
 * applications and their databases, and aborts it before returning. The static filter and
 * customizer helpers edit the tree and the backup list in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Backup;


namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
    internal class SPBackupRequest : SPRequest
    {
        /// <summary>
        /// Bounds the polling loop in DisposeAppsBackupEngine. The sleep grows by 500 ms per
        /// attempt, so five attempts wait 0+500+1000+1500+2000 = 5000 ms in total.
        /// </summary>
        private const int MaxRetries = 5;
        /// <summary>
        /// Tree node for the requested application, set in the constructor. Run uses it as the only
        /// item and uses its grandparent as the backup root.
        /// </summary>
        private readonly SPBackupRestoreObject m_SpBackupObject;
        /// <summary>
        /// Console request id. The constructor's failure branches and Run's finally block pass it
        /// to Abort so the console is released.
        /// </summary>
        private readonly Guid m_RequestId;
        
        public SPBackupRequest(SPObjectsFactory spObjectsFactory, String directory, string serviceApplicationName)
            : base(spObjectsFactory, directory, serviceApplicationName)
        {
            // For example, the name "Search" gives Farm\Shared Services\Shared Services
            // Applications\Search, the same backslash-separated form that getServiceApplication
            // splits.
            var serviceApplicationFullName = string.Format(@"Farm\Shared Services\Shared Services Applications\{0}", serviceApplicationName);
            
            // Calls CreateSettings for the local farm before any request is created; the returned
            // settings object is not kept.
            SPBackupRestoreConfigurationSettings.CreateSettings(SPFarm.Local);

            // Sets up a full backup into the given directory, limited to this one item, with
            // verbose logging, data as well as configuration, and a single backup thread.
            var settings = SPBackupRestoreSettings.GetBackupSettings(directory, "Full");
            settings.IndividualItem = serviceApplicationFullName;
            settings.IsVerbose      = true;
            settings.ConfigurationOnly = false;
            settings.UpdateProgress    = 1;
            settings.BackupThreads     = 1;            

            m_RequestId = SPBackupRestoreConsole.CreateBackupRestore(settings, false);

            // FindItems searches by the full path. When it finds nothing, the tree is walked by
            // display name as a fallback.
            var spBackupObjectCollection = SPBackupRestoreConsole.FindItems(m_RequestId, serviceApplicationFullName);
            if (spBackupObjectCollection.Count == 0)
            {
                spBackupObjectCollection = getServiceApplication(m_RequestId, serviceApplicationFullName);
                if (spBackupObjectCollection.Count == 0)
                {
                    // The request is aborted before throwing, so a failed lookup leaves no request
                    // registered with the console.
                    SPBackupRestoreConsole.Abort(m_RequestId);
                    throw new SPException(SPResource.GetString("BackupItemNotFound", new object[] { serviceApplicationFullName }));
                }

                m_SpBackupObject = spBackupObjectCollection[0];
            }                            

            // Covers a direct FindItems match. After the fallback, which returns at most one node,
            // this assigns the same node again.
            if(spBackupObjectCollection.Count == 1)
            {
                m_SpBackupObject = spBackupObjectCollection[0];
            }
            
            // On a false result the request is aborted and the BackupRestoreRunning message is
            // thrown.
            if (!SPBackupRestoreConsole.SetActive(m_RequestId))
            {
                SPBackupRestoreConsole.Abort(m_RequestId);
                throw new SPException(SPResource.GetString("BackupRestoreRunning", new object[0]));
            }
        }

        /// <summary>
        /// Walks three levels below the console root and matches display names against path
        /// segments 1, 2 and 3. For Farm\Shared Services\Shared Services Applications\Search it
        /// follows Shared Services, then Shared Services Applications, then Search; segment 0 is
        /// never compared. It returns a collection holding the first match, or an empty collection.
        /// The path needs at least four segments, or indexing throws.
        /// </summary>
        private SPBackupRestoreObjectCollection getServiceApplication(Guid m_RequestId, string serviceApplicationFullName)
        {
            var serviceApplicationSegments	 = serviceApplicationFullName.Split('\\');
            foreach (SPBackupRestoreObject serviceApplicationMembers in SPBackupRestoreConsole.GetRoot(m_RequestId).Children)
            {
                if (serviceApplicationMembers.DisplayName == serviceApplicationSegments[1])
                {
                    foreach (SPBackupRestoreObject serviceApplicationConnections in serviceApplicationMembers.Children)
                    {
                        if (serviceApplicationConnections.DisplayName == serviceApplicationSegments[2])
                        {
                            foreach (SPBackupRestoreObject serviceApplication in serviceApplicationConnections.Children)
                            {
                                if (serviceApplication.DisplayName == serviceApplicationSegments[3])
                                {
                                    var result = new SPBackupRestoreObjectCollection();
                                    result.Add(serviceApplication);
                                    return result;
                                }
                            }
                        }
                    }
                }
            }
            return new SPBackupRestoreObjectCollection();
        }

        /// <summary>
        /// Lists the service applications under the Shared Services Applications node, each with
        /// the display names of its direct children that are databases. It does this by opening a
        /// configuration-only backup request that is never run. The finally block aborts the
        /// request on every return, including the early ones.
        /// </summary>
        public static List<ServiceApplicationDescriptor> RetrieveServiceAppsForBackup()
        {
            var result = new List<ServiceApplicationDescriptor>();
            // The temp directory only fills the settings' required location; the request is
            // aborted without being run.
            var tempDir = Path.GetTempPath();

            const string serviceApplicationFullName = @"Farm\Shared Services\Shared Services Applications";

            SPBackupRestoreConfigurationSettings.CreateSettings(SPFarm.Local);

            var settings = SPBackupRestoreSettings.GetBackupSettings(tempDir, "Full");
            settings.IndividualItem = serviceApplicationFullName;
            settings.IsVerbose = false;
            // The request is configuration-only and not verbose, because only the shape of the
            // tree is read.
            settings.ConfigurationOnly = true;
            settings.UpdateProgress = 1;
            settings.BackupThreads = 1;

            var requestId = SPBackupRestoreConsole.CreateBackupRestore(settings, false);

            try
            {
                var spBackupObjectCollection = SPBackupRestoreConsole.FindItems(requestId, serviceApplicationFullName);

                // A null result is logged as a warning and an empty list is returned. An empty
                // collection is handled the same way with a different message.
                if (spBackupObjectCollection == null)
                {
                    SPBackupRestoreConsole.Abort(requestId);
                    var message = string.Format("Service Application SharePoint object not found '{0}'.", serviceApplicationFullName);
                    Shared.Logger.Instance.Warn(message);
                    return result;
                }

                if(spBackupObjectCollection.Count < 1)
                {
                    Shared.Logger.Instance.Warn("Service applications for Backup not found!");
                    return result;
                }

                // Wraps the children of the first match; each child is one service application.
                var serviceApplications = new SPObjectCollection(spBackupObjectCollection[0]);
                
                var members = serviceApplications.GetEnumerator();                                
                while (members.MoveNext())
                {
                    var serviceMembers = (SPBackupRestoreObject)members.Current;

                    // Removes "Web Service Application" from the type name, so "Search Web Service
                    // Application" becomes "Search " with a trailing space. The cast throws if the
                    // node's IBackupRestore is not an SPPersistedObject.
                    var serviceType = ((SPPersistedObject)serviceMembers.IBackupRestore).TypeName.Replace("Web Service Application", string.Empty);

                    var sharepointServiceApplication = new ServiceApplicationDescriptor(serviceMembers.Id, serviceMembers.DisplayName, serviceType);

                    var connections = serviceMembers.Children.GetEnumerator();
                    while (connections.MoveNext())
                    {
                        var sqlConnection = (SPBackupRestoreObject)connections.Current;
                        // Records only the children whose IBackupRestore is an SPDatabase; all
                        // other children are skipped.
                        if(sqlConnection.IBackupRestore is SPDatabase)
                        {
                           sharepointServiceApplication.AddDatabase(sqlConnection.DisplayName);
                        }
                    }

                    result.Add(sharepointServiceApplication);
                }
            }
            finally
            {
                SPBackupRestoreConsole.Abort(requestId);
            }
            return result;
        }

        /// <summary>
        /// Runs the backup of ServiceApplicationName into Directory in a fixed order. The operation
        /// starts and the configuration settings are saved before the tree is flattened and
        /// filtered. The root is set before the prepare phase, and XML is written both before and
        /// after the complete phase. Any exception is logged and rethrown wrapped in PBException,
        /// and the console request is released in every case.
        /// </summary>
        public override void Run()
        {
            try
            {
                // Only this one application survives FilterSelectedElements.
                var selectedAppservices = new List<string> { ServiceApplicationName };
                
                var spObjectsFactory = new SPObjectsFactory();

                // CreateBackup wraps the console object that is currently running, which is
                // expected to be the request the constructor made active.
                var spBackup = spObjectsFactory.CreateBackup();
                var device = spObjectsFactory.CreateDevice(Directory);
                spBackup.SetBackupDevice(device);

                spBackup.SetOnlyItem(m_SpBackupObject);
                spBackup.Start();

                var configSettings = spObjectsFactory.CreateConfigurationSettings();
                // Stores Directory as the previous location and the device's Location as the
                // current one, marks the current operation as a backup and clears the current XML
                // before Update saves the settings.
                configSettings.PreviousBackupLocation = Directory;
                configSettings.CurrentIsBackup = true;
                configSettings.CurrentBackupLocation = device.Location;
                configSettings.CurrentBackupXml = null;

                configSettings.Update();

                // Resets the phase field to the enum's default value before the tree is flattened.
                spBackup.CurrentProcess = default(SPBackupRestorePhaseType);                
                spBackup.ConvertBackupTreeToBackupList();

                // The grandparent of the application node holds the application and connection
                // groups that are pruned here; the same node then becomes the backup root.
                FilterSelectedElements(selectedAppservices, m_SpBackupObject.Parent.Parent);

                spBackup.BackupRoot = m_SpBackupObject.Parent.Parent;
                // Only the prepare and complete phases are called here, not OnOperation; the
                // backup list entries are marked finished by CustomizeDatabeseObjects instead.
                spBackup.OnPreOperation();

                // Writes the XML for both values of forDisk. The same pair of calls is repeated
                // after Stop.
                spBackup.GenerateXml(true);
                spBackup.GenerateXml(false);

                CustomizeDatabeseObjects(spBackup.BackupList);

                spBackup.OnPostOperation();
                spBackup.Stop();

                spBackup.GenerateXml(true);
                spBackup.GenerateXml(false);

                spBackup.LogWarningErrorCount();
            }
            catch (Exception ex)
            {
                Shared.Logger.Instance.Error(ex);
                throw new Shared.PBException(string.Format(LocalizedStrings.Exception_BackingupServiceApplication, ServiceApplicationName, Directory), ex);
            }
            finally
            {
                DisposeAppsBackupEngine();
            }
        }

        /// <summary>
        /// Aborts the request, logging a warning instead of throwing if that fails. It then polls
        /// CurrentlyRunning up to MaxRetries times, waiting 0, 500, 1000, 1500 and 2000 ms.
        /// </summary>
        private void DisposeAppsBackupEngine()
        {
            try
            {
                SPBackupRestoreConsole.Abort(m_RequestId);
            }
            catch (Exception ex)
            {
                Shared.Logger.Instance.Warn(string.Format("Cannot abort request {0}", m_RequestId), ex);
            }

            var retryAttempt = 0;
            while (SPBackupRestoreConsole.CurrentlyRunning != null && retryAttempt < MaxRetries)
            {
                Shared.Logger.Instance.Info("Waiting for SP WebApps backup engine to be free...");
                // The first pass sleeps 0 ms because retryAttempt starts at 0.
                Thread.Sleep(500 * retryAttempt);
                retryAttempt++;
            }

            // Logged after all five waits; the engine's state after the last wait is not checked
            // again.
            if (retryAttempt == MaxRetries)
            {
                Shared.Logger.Instance.Info("Next Application backups could fail, because the Application backup engine was not released correctly.");
            }
        }

        /// <summary>
        /// Marks every backup list entry as 100% complete and applies one shared customizer to each
        /// entry backed by an SPDatabase. Entries are read from the dictionary's values, and the
        /// keys are ignored.
        /// </summary>
        public static void CustomizeDatabeseObjects(IDictionary componentList)
        {
            var enumerator = componentList.GetEnumerator();
            // No embedded customizer, with server "MockServerName" and name "MockName", so the
            // first parameter key is MockServerName:MockName.dat; location and timeout keep their
            // defaults.
            var paramCustomizer = new SPDatabaseParameterCustomizer(null, "MockServerName", "MockName");
            while (enumerator.MoveNext())
            {
                var node = (SPBackupRestoreObject)enumerator.Value;
                node.Information.CurrentProgress = 100;

                if (node.IBackupRestore is SPDatabase)
                {                    
                    paramCustomizer.Customize(node);
                }
            }
        }

        /// <summary>
        /// Filters the first child group of parentNode and, if it exists, the second; any children
        /// after the second are left unchanged. It throws if parentNode has no children.
        /// </summary>
        internal static void FilterSelectedElements(List<string> selectedAppservices, SPBackupRestoreObject parentNode)
        {
            FilterCollection(new SPObjectCollection(parentNode.Children[0]), selectedAppservices);

            if(parentNode.Children.Count > 1)
            {
                FilterCollection(new SPObjectCollection(parentNode.Children[1]), selectedAppservices);
            }
        }

        /// <summary>
        /// Keeps members whose Name matches a selected name exactly, or after removing "Connection
        /// to " or "Connects to ". For example, "Connection to Search" is kept when "Search" is
        /// selected. Matching is case-sensitive. Kept members are flagged for backup and restore
        /// and marked 100% complete.
        /// </summary>
        internal static void FilterCollection(SPObjectCollection serviceApplications, List<string> selectedAppservices)
        {
            var enumMember = serviceApplications.GetEnumerator();
            // Survivors are gathered in a separate collection so the wrapped collection is not
            // changed while it is being enumerated.
            var filteredCollection = new SPBackupRestoreObjectCollection();
            while (enumMember.MoveNext())
            {                
                var member = (SPBackupRestoreObject)enumMember.Current;

                if (selectedAppservices.Contains(member.Name) || 
                        selectedAppservices.Contains(member.Name.Replace("Connection to ", string.Empty)) || 
                        selectedAppservices.Contains(member.Name.Replace("Connects to ", string.Empty)))
                {
                    member.CanBackup = true;                    
                    member.CanRestore = true;
                    member.Information.CurrentProgress = 100;

                    filteredCollection.Add(member);
                }
            }

            // Empties the node's children, then re-adds the kept members in their original order.
            serviceApplications.Clear();
            enumMember = filteredCollection.GetEnumerator();
            while (enumMember.MoveNext())
            {
                serviceApplications.Add((SPBackupRestoreObject)enumMember.Current);
            }
        }
    }
}
