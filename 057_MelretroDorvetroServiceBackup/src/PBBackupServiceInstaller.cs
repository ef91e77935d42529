using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Melretro.Dorvetro.Shared;
namespace Melretro.Dorvetro.Service.Backup
{
    /// <summary>
    /// Installs / uninstalls the backup service executable in the Windows Service Control Manager.
    /// </summary>
    [RunInstaller(true)]
    public sealed class PBBackupServiceInstaller : Installer
    {
        // -----------------------------------------------------------------------------------------
        // Private member variables.
        // -----------------------------------------------------------------------------------------

        /// <summary>
        /// An instance of a service process installer, for setting rights under which to execute the 
        /// service executable.
        /// </summary>
        private ServiceProcessInstaller BackupServiceProcessInstaller;

        /// <summary>
        /// An instance of a service installer, for encapsulating the service.
        /// </summary>
        private ServiceInstaller BackupServiceInstaller;

        // -----------------------------------------------------------------------------------------
        // Constructors.
        // -----------------------------------------------------------------------------------------

        /// <summary>
        /// Default constructor.  Sets up the private member variables.
        /// </summary>
        public PBBackupServiceInstaller()
        {
            this.InitializeComponent();
        }

        // -----------------------------------------------------------------------------------------
        // Disposers.
        // -----------------------------------------------------------------------------------------

        /// <summary>
        /// Frees any managed resources.
        /// </summary>
        /// <param name="disposing">True if resources should be disposed.</param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (BackupServiceProcessInstaller != null)
                    {
                        BackupServiceProcessInstaller.Dispose();
                    }

                    if (BackupServiceInstaller != null)
                    {
                        BackupServiceInstaller.Dispose();
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        // -----------------------------------------------------------------------------------------
        // Initializers.
        // -----------------------------------------------------------------------------------------

        /// <summary>
        /// Initializes and configures the backup service installer and the backup service process installer.
        /// </summary>
        private void InitializeComponent()
        {
            // Create the service installer objects.
            this.BackupServiceProcessInstaller = new ServiceProcessInstaller();
            this.BackupServiceInstaller = new ServiceInstaller();

            // BackupServiceProcessInstaller
            this.BackupServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.BackupServiceProcessInstaller.Password = null;
            this.BackupServiceProcessInstaller.Username = null;

            // BackupServiceInstaller
            this.BackupServiceInstaller.DisplayName = SharedConstants.BackupServiceDisplayName;
            this.BackupServiceInstaller.ServiceName = SharedConstants.BackupServiceName;
            this.BackupServiceInstaller.Description = SharedConstants.BackupServiceDisplayName;
            this.BackupServiceInstaller.StartType = ServiceStartMode.Manual;

            // Add installers.
            Installers.AddRange(new Installer[] { this.BackupServiceInstaller, this.BackupServiceProcessInstaller });
        }
    }
}
