using System;
using System.Data.SqlTypes;
using System.IO;
using Melretro.Dorvetro.Service.Backup.ServiceApplication;
using Melretro.Dorvetro.Shared;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    internal abstract class SPRequest
    {
        protected const string ServiceNameTemplate = @"Shared Services\Shared Services {0}\{1}"; //operation type, service application name // a substitution for {0} can be either partial|full

        //This alternative is used by another desktop product and accounts for the fact that it uses Protobuf v2
        //and SharePoint uses Protobuf v1.  If we use the same proxy name as that product, then SharePoint will choke
        //on the stubborn Protobuf v2 file and fail while trying to get a proxy object.  To prevent this we create
        //a second code path that creates connection proxies with a different naming convention.  Either path will
        //yield the same results as far as SPPB is concerned.
        protected const string ServiceProxyAlternativeNameTemplate = @"Shared Services\Shared Services Proxies\Connection to {0}";  // a substitution for {0} is service application name
        protected const string ProjectServiceProxyNameTemplate = @"Shared Services\Shared Services Proxies\Connects to {0}"; //Using a different format
        protected const string ServiceApplicationNameTemplate = @"Shared Services\Shared Services Applications\{0}";  // a substitution for {0} is service application name

        private readonly string m_Directory;
        private string m_BackupSetLocation;
        private readonly string m_ServiceApplicationName;
        private readonly ServiceApplication.SPObjectsFactory m_SPObjectsFactory;

        protected string Directory
        {
            get { return m_Directory; }
        }

        protected string ServiceApplicationName
        {
            get { return m_ServiceApplicationName; }
        }
        protected ServiceApplication.SPObjectsFactory SPObjectsFactory
        {
            get
            {
                return m_SPObjectsFactory;
            }
        }

        public string BackupSetLocation
        {
            get { return m_BackupSetLocation; }
            protected set { m_BackupSetLocation = value; }
        }

        public SPRequest(ServiceApplication.SPObjectsFactory spObjectsFactory, string directory, string serviceApplicationName)
        {
            m_ServiceApplicationName = serviceApplicationName;
            m_Directory = directory;
            m_SPObjectsFactory = spObjectsFactory;
            try
            {
                if (SPBackupRestoreConsole.CurrentlyRunning != null)
                {
                    Guid operationId = SPBackupRestoreConsole.CurrentlyRunning.Id;
                    Logger.Instance.Info(string.Format("Aborting last unfinished Backup/Restore Request {0}", operationId));
                    SPBackupRestoreConsole.Abort(operationId);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(ex);
            }
        }

        public abstract void Run();
    }
}
