namespace Brabefen.ContentAnalysis.SupportService
{
    [System.ComponentModel.RunInstaller(true)]
    public class SupportServiceInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller SupportServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller SupportServiceInstaller1;

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public SupportServiceInstaller()
        {
            this.InitializeComponent();
        }
        #endregion
        #region Methods
        /// <summary>
        /// Clean up any resources being used.
        ///</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion
        #region Component Designer generated code
        /// <summary>
        /// Required method for designer support - do not modify the contents of this method with the code editor
        /// </summary>
        private void InitializeComponent()
        {
            this.SupportServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.SupportServiceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // SupportServiceProcessInstaller
            // 
            this.SupportServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.SupportServiceProcessInstaller.Password = null;
            this.SupportServiceProcessInstaller.Username = null;
            // 
            // SupportServiceInstaller1
            // 
            this.SupportServiceInstaller1.ServiceName = "Brabefen.ContentAnalysis.SupportService";
            // 
            // SupportServiceInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.SupportServiceProcessInstaller,
            this.SupportServiceInstaller1});
        }

        #endregion
    }
}
