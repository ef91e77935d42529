using Melretro.Dorvetro.Shared.Log;

namespace Melretro.Dorvetro.Framework.SPException
{
    /// <summary>The restore framework's error handler: the operation running a restore subscribes to it.</summary>
    public sealed class SPBackupErrorHandler : PBErrorHandler
    {
        private static readonly SPBackupErrorHandler instance = new SPBackupErrorHandler();

        private SPBackupErrorHandler()
        {
        }

        public static SPBackupErrorHandler Instance
        {
            get { return instance; }
        }
    }
}
