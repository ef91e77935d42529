using System.ServiceProcess;

namespace Brabefen.ContentAnalysis.SupportService
{
    internal static class Program
    {
        #region Methods
        /// <summary>
        /// The main entry point for the application.
        ///</summary>
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new SupportService() });
        }
        #endregion
    }
}
