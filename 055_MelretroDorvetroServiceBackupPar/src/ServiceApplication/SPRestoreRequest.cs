/*
 * Restores one service application, and afterwards its proxy, from a farm backup directory through
 * the SharePoint backup and restore console. The constructor finds the backup set by matching
 * history entries and registers a restore request. It then locates the backup object by name or by
 * a tree search and marks it as the only item. Run drives the restore phases in order, releases
 * the request and starts a second request for the proxy. A request that cannot find its object or
 * cannot be activated is aborted before the exception leaves the constructor.
 */
namespace Melretro.Dorvetro.Service.Backup.Partial.ServiceApplication
{
  using System;
  using System.Collections;
  using System.Data.SqlClient;
  using System.IO;
  using Melretro.Dorvetro.Shared;
  using Microsoft.SharePoint;
  using Microsoft.SharePoint.Administration;
  using Microsoft.SharePoint.Administration.Backup;
  using System.Collections.Generic;

  #region SPRestoreRequest

  /// <summary>
  /// Used to restore service applications in SharePoint.
  /// </summary>
  internal class SPRestoreRequest : SPRequest
  {
    #region Fields (5)

    private readonly SPRestoreSettings m_RestoreSettings;
    private readonly SPBackupRestoreObject m_RestoreObject;
    private readonly Guid m_RequestId;
    /// <summary>
    /// True when this request restores the proxy rather than the application; it keeps the proxy
    /// step from starting yet another proxy request.
    /// </summary>
    private readonly bool m_RestoreProxie;
    /// <summary>
    /// Id of the chosen backup object, exposed through ComponentId so the proxy script can look the
    /// proxy up.
    /// </summary>
    private readonly Guid m_ComponentId;
    #endregion Fields

    #region Constructors (1)

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="objectsFactory">Object factory to use.</param>
    /// <param name="directory">The directory containing the backup to restore.</param>
    /// <param name="serviceApplication">Name of the service application to restore.</param>
    public SPRestoreRequest( SPObjectsFactory objectsFactory, string directory, string serviceApplication, bool restoreProxy = false)
      : base( objectsFactory, directory, serviceApplication )
    {
      // The template is filled with Proxies or Applications plus the given name, giving the item
      // path searched for in the backup tree.
      var serviceApplicationName = string.Format(ServiceNameTemplate, restoreProxy?"Proxies":"Applications", serviceApplication);
      // A verbose, single-threaded overwrite restore. IndividualItem limits it to the named item,
      // and BackupId selects the set matched in history, which is Guid.Empty when no entry
      // matched.
      m_RestoreSettings = SPBackupRestoreSettings.GetRestoreSettings(directory, "Overwrite");
      m_RestoreSettings.IndividualItem = serviceApplicationName;
      m_RestoreSettings.IsVerbose = true;
      m_RestoreSettings.UpdateProgress = 1;
      m_RestoreSettings.RestoreThreads = 1;
      m_RestoreSettings.BackupId = GetBackupSetId(objectsFactory,serviceApplication, directory);
      m_RestoreProxie = restoreProxy;
      // The request ID must exist before the fallback search, because that search reads
      // m_RequestId.
      m_RequestId = SPBackupRestoreConsole.CreateBackupRestore( m_RestoreSettings );
      SPBackupRestoreObjectCollection items = SPBackupRestoreConsole.FindItems( m_RequestId, serviceApplicationName );
      // When the exact name is not found, alternative proxy names or a search of the backup tree
      // are tried.
      if (items.Count == 0)
      {
          items = TryToFindMissingApplicationInstance(restoreProxy, serviceApplication, serviceApplicationName);
      }
      if ( items.Count == 0 )
      {
        // Abort releases the registered request before the not-found exception is thrown.
        SPBackupRestoreConsole.Abort( m_RequestId );
        throw new SPException( SPResource.GetString( "BackupObjectNotFound", new object[] { serviceApplicationName } ) );
      }

      // The first match is taken, and BackupSetLocation comes from its backup information.
      m_RestoreObject = items[0];
      m_ComponentId = m_RestoreObject.Id;
      BackupSetLocation = m_RestoreObject.Information.Location;
      if ( items.Count == 1 )
      {
        m_RestoreObject = items[0];
        m_ComponentId = m_RestoreObject.Id;
        BackupSetLocation = m_RestoreObject.Information.Location;

      }
      SPBackupRestoreConsole.SetOnlyBackupRestoreItem( m_RequestId, m_RestoreObject );
      // When SetActive returns false, the request is aborted and BackupRestoreRunning is reported.
      if ( SPBackupRestoreConsole.SetActive( m_RequestId ) == false )
      {
        SPBackupRestoreConsole.Abort( m_RequestId );
        throw new SPException( SPResource.GetString( "BackupRestoreRunning", new object[] { } ) );
      }
    }

    /// <summary>
    /// For a proxy, tries two alternative name templates in order and keeps the first one that
    /// returns results; for an application, falls back to a search of the backup tree. An empty
    /// collection means nothing was found.
    /// </summary>
    private SPBackupRestoreObjectCollection TryToFindMissingApplicationInstance(bool restoreProxy, string serviceApplication, string serviceApplicationFullName)
    {
        SPBackupRestoreObjectCollection collection = new SPBackupRestoreObjectCollection();
        if (restoreProxy)
        {
            var  namesList = new List<string>();
            namesList.Add(string.Format(ServiceProxyAlternativeNameTemplate, serviceApplication));
            namesList.Add(string.Format(ProjectServiceProxyNameTemplate, serviceApplication));
            foreach (string name in namesList)
            {
                collection = SPBackupRestoreConsole.FindItems(m_RequestId, name);
                if (collection.Count > 0)
                {
                    break;
                }
            }
        }
        else
        {
            collection = GetServiceApplication(m_RequestId, serviceApplicationFullName);
        }
        return collection;
    }
    
    private SPBackupRestoreObjectCollection GetServiceApplication(Guid m_RequestId, string alternativeName)
        {
           // Splits the full name on backslashes and searches by its third segment; for example,
           // A\B\C is searched as C.
           string[] setAsignedError= alternativeName.Split('\\');
           return findApplicationRecursive(SPBackupRestoreConsole.GetRoot(m_RequestId), setAsignedError[2]);
            
        }

    /// <summary>
    /// Depth-first search. A node that has children and a different display name recurses into each
    /// child and returns the first non-empty result. A node whose display name matches returns its
    /// children rather than itself, so a matching node without children yields an empty collection
    /// and the search continues with its siblings.
    /// </summary>
    private SPBackupRestoreObjectCollection findApplicationRecursive(SPBackupRestoreObject itemApplicatino, string alternativeName)
    {
      if (itemApplicatino.Children.Count > 0 && itemApplicatino.DisplayName != alternativeName)
      {
        foreach (SPBackupRestoreObject item in itemApplicatino.Children)
        {
          SPBackupRestoreObjectCollection itemA = findApplicationRecursive(item, alternativeName);
          if (itemA.Count > 0)
            return itemA;
        }
      }
      else
      {
        if (itemApplicatino.DisplayName == alternativeName)
          return itemApplicatino.Children;
        else
        {
          return new SPBackupRestoreObjectCollection();
         
        }
      }
      return new SPBackupRestoreObjectCollection();
    }

    
    /// <summary>
    /// Walks the backup history in order and returns the SelfId of the first entry whose top
    /// component, with every Farm\ removed, equals the formatted full name ignoring case; returns
    /// Guid.Empty when none matches.
    /// </summary>
    public Guid GetBackupSetId(SPObjectsFactory objectsFactory, string serviceApplication, string directory)
    {
      var serviceApplicationFullName = string.Format(ServiceApplicationNameTemplate, serviceApplication);

      var backupRestoreHistoryList = objectsFactory.CreateSPBackupRestoreHistory(directory).History;
      for (var i = 0; i < backupRestoreHistoryList.Count; i++)
      {
        var setId = backupRestoreHistoryList[i];
        var component = setId.TopComponent.Replace("Farm\\", string.Empty);
        if (serviceApplicationFullName.Equals(component, StringComparison.CurrentCultureIgnoreCase))
        {
          return setId.SelfId;
        }
      }
      return Guid.Empty;
    }

    #endregion Constructors

    #region Methods (2)

    /// <summary>
    /// Runs the restore operation.
    /// </summary>
    public override void Run( )
    {
      // Order of steps: refresh the configuration cache and Start, point the configuration
      // settings at the backup device, run pre-operation, operation and post-operation, Stop,
      // refresh the cache again, release the request and finally restore the proxy.
      SPRestore restore = null;
      IDictionary nodesList = null;

      try
      {
        // Needed to avoid logon failed for user NT AUTHORITY\ANONYMOUS LOGON
        // This prevents connection errors while restoring the service
        SqlConnection.ClearAllPools();

        // SetOnlyItem limits this restore to the object picked in the constructor.
        restore = this.SPObjectsFactory.CreateRestore();
        restore.SetOnlyItem( m_RestoreObject );

        SPConfigurationDatabase db = this.SPObjectsFactory.CreateConfigurationDatabase();
        restore.RefreshConfigCache( db );
        restore.Start();

        // Records the backup device as the current location and marks the current operation as a
        // restore rather than a backup.
        SPConfigurationSettings configurationSettings = this.SPObjectsFactory.CreateConfigurationSettings();
        configurationSettings.CurrentBackupLocation = m_RestoreSettings.BackupDevice;
        configurationSettings.CurrentIsBackup = false;
        configurationSettings.CurrentBackupXml = null;
        configurationSettings.Update();

        // Clear all the state variables
        restore.CurrentProcess = SPBackupRestorePhaseType.None;
        restore.ResetWarningErrorCount();

        // Start the restore procedure
        restore.CurrentProcess = SPBackupRestorePhaseType.RestoreContent;

        // Pre-Restore preparation
        restore.OnPreOperation();

        // IsAdministrationContentDatabase is true on database nodes only while OnOperation runs
        // and is reset afterwards; the catch block resets it as well once the list has been read.
        nodesList = restore.BackupList;
        UpdateConfigurationDatabaseFlag( nodesList, "true" );

        restore.OnOperation();

        UpdateConfigurationDatabaseFlag( nodesList, "false" );

        restore.OnPostOperation();
        SPServiceApplication.UpdateApplicationsOnDependantProcessIdentityChanged();
        restore.CurrentProcess = SPBackupRestorePhaseType.Finalize;

        restore.Stop( );
        restore.LogWarningErrorCount();
        restore.RefreshConfigCache( db );

        // The request is released after a successful restore, just as it is on failure.
        SPBackupRestoreConsole.Abort( m_RequestId );
        
        // The proxy restore runs last, and its errors are only logged, so it cannot fail this
        // restore.
        RestoreServiceApplicationProxy();
      }
      catch ( Exception ex )
      {
        Logger.Instance.Error( ex );
        // Cleanup errors are logged and swallowed, so the original exception is the one wrapped in
        // the PBException.
        try
        {
          if ( nodesList != null )
          {
            UpdateConfigurationDatabaseFlag( nodesList, "false" );
          }
          if ( restore != null )
          {
            restore.Stop( );
          }
          SPBackupRestoreConsole.Abort( m_RequestId );
        }
        catch ( Exception cleanupEx )
        {
          Logger.Instance.Error( cleanupEx );
        }
        throw new PBException(
          string.Format( LocalizedStrings.Exception_RestoringServiceApplication, m_RestoreSettings.IndividualItem, m_RestoreSettings.BackupDevice ), ex );
      }
    }

    /// <summary>
    /// Runs only for an application request. It builds a proxy request on the same directory and
    /// name, runs it, then adds the restored proxy to the default proxy group; the proxy request
    /// skips this step, so the chain stops after one level. An SPException, such as the
    /// constructor's not-found error, is logged at debug level with the proxy message, and other
    /// errors are logged as well.
    /// </summary>
    private void RestoreServiceApplicationProxy()
    {
      try
      {
        if ( m_RestoreProxie == false )
        {
            
            var subSprestore = new SPRestoreRequest(this.SPObjectsFactory, Directory,
                                                      ServiceApplicationName, true);
          subSprestore.Run();
            ExecutePostRestoreScripts(subSprestore.ComponentId, subSprestore.ServiceApplicationName);
        }

      }
      catch (SPException exp)
      {
        var message = string.Format(LocalizedStrings.Exception_GettingServiceProxy, ServiceApplicationName);
        Logger.Instance.Debug(message, exp);
      }
      catch (Exception ex)
      {
          Logger.Instance.Debug(ex);
      }
    }

      private void ExecutePostRestoreScripts(Guid componentId, string serviceApplicationName)
      {
          // Finds the proxy whose Id equals componentId and the proxy group named [default], then
          // adds the proxy to that group; the command output is logged.
          string returnResults = SPProtectionProviderManager.ExcutePowerShell(
                  "$serviceAppProxy = Get-SPServiceApplicationProxy | where { $_.Id -eq '" + componentId + "' }" +
                                Environment.NewLine + "$proxygroup = Get-SPServiceApplicationProxyGroup | where { $_.FriendlyName -eq '[default]' } "+ Environment.NewLine + "Add-SPServiceApplicationProxyGroupMember -Identity $proxygroup -Member $serviceAppProxy");
          Logger.Instance.Verbose("Executing Add-SPServiceApplicationProxyGroupMember");
          Logger.Instance.Verbose(returnResults);
          Logger.Instance.Verbose("End Add-SPServiceApplicationProxyGroupMember");
      }

    internal Guid ComponentId
    {
      get { return m_ComponentId; }
    }

    /// <summary>
    /// Sets IsAdministrationContentDatabase to the given text on each node whose backup object is
    /// an SPDatabase and leaves other nodes untouched.
    /// </summary>
    private static void UpdateConfigurationDatabaseFlag( IDictionary nodesList, string value )
    {
      IDictionaryEnumerator enumerator = nodesList.GetEnumerator();
      while ( enumerator.MoveNext() )
      {
        SPBackupRestoreObject sp = (SPBackupRestoreObject)enumerator.Value;
        if ( sp.IBackupRestore is SPDatabase )
        {
          sp.Information.SetParameter( "IsAdministrationContentDatabase", value );
        }
      }

    }
    #endregion Methods
  }

  #endregion SPRestoreRequest
}
