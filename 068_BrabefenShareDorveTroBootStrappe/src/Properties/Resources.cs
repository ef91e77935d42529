using System.Drawing;

namespace Brabefen.ShareDorveTro.BootStrapper.Properties
{
    /// <summary>
    /// The check icons and the product's service names. The icons were not in the part: each is a plain
    /// coloured square standing in for it (green passed, red failed, blue running, grey waiting).
    /// </summary>
    internal static class Resources
    {
        private static Bitmap Square(Color color)
        {
            var bitmap = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(color);
            }
            return bitmap;
        }

        internal static Bitmap CheckOk { get { return Square(Color.Green); } }
        internal static Bitmap CheckFail { get { return Square(Color.Red); } }
        internal static Bitmap CheckPlay { get { return Square(Color.Blue); } }
        internal static Bitmap CheckWait { get { return Square(Color.Gray); } }

        /// <summary>The Windows service names of the management and backup services (as 113's SharedConstants).</summary>
        internal static string PBManagementServiceName { get { return "PBManagementService"; } }
        internal static string PBBackupServiceName { get { return "PBBackupService"; } }
    }
}
