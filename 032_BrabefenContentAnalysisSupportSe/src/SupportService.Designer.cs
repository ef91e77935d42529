namespace Brabefen.ContentAnalysis.SupportService
{
    public partial class SupportService : System.ServiceProcess.ServiceBase
    {
        private System.ComponentModel.IContainer components;
        private System.Timers.Timer SupportServiceTimer;

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public SupportService()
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
            this._srvManager?.Dispose();
        }
        #endregion

        #region Component Designer generated code
        /// <summary>
        /// Required method for designer support - do not modify the contents of this method with the code editor
        /// </summary>
        private void InitializeComponent()
        {
            this.SupportServiceTimer = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize) (this.SupportServiceTimer)).BeginInit();
            // 
            // SupportServiceTimer
            // 
            this.SupportServiceTimer.Enabled = true;
            this.SupportServiceTimer.Interval = System.Convert.ToDouble(System.Configuration.ConfigurationManager.AppSettings["TimerInterval"]);
            this.SupportServiceTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.SupportServiceTimer_Elapsed);
            // 
            // SupportService
            // 
            this.ServiceName = "Brabefen.ContentAnalysis.SupportService";
            ((System.ComponentModel.ISupportInitialize) (this.SupportServiceTimer)).EndInit();
        }

        #endregion
    }
}
