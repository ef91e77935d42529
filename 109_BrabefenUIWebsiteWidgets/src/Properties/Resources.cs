using System.Drawing;
using System.Resources;

namespace Brabefen.UI.Website.Properties
{
    /// <summary>The images of the website widgets, from the assembly's Properties.Resources set (none when it lacks one).</summary>
    internal static class Resources
    {
        private static readonly ResourceManager s_resources = new ResourceManager("Brabefen.UI.Website.Properties.Resources", typeof(Resources).Assembly);

        private static Bitmap Image(string name)
        {
            return (Bitmap)s_resources.GetObject(name);
        }

        internal static Bitmap ExtractContent { get { return Image("ExtractContent"); } }
        internal static Bitmap Magnifying_Glass { get { return Image("Magnifying_Glass"); } }
        internal static Bitmap Up { get { return Image("Up"); } }
        internal static Bitmap Dn { get { return Image("Dn"); } }
        internal static Bitmap view_toggle_singlepane { get { return Image("view_toggle_singlepane"); } }
        internal static Bitmap view_toggle_splitvert { get { return Image("view_toggle_splitvert"); } }
        internal static Bitmap view_toggle_splithorriz { get { return Image("view_toggle_splithorriz"); } }
    }
}
