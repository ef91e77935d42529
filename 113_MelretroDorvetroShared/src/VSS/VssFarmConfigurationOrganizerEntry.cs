/*
 * Holds one organizer entry as four strings and has no other behaviour.
 */
namespace Melretro.Dorvetro.Shared.VSS
{
    /// <summary>
    /// Descriptive information taken from the xml that describes
    /// how restored qbranch files should be organized in folders
    /// on the disk.
    /// </summary>
    public class VssFarmConfigurationOrganizerEntry
    {
        public string FileName { get; set; }
        public string FriendlyName { get; set; }
        public string CategoryName { get; set; }
        public string SubCategoryName { get; set; }

        /// <summary>
        /// The four values are stored as given, with no checks, and every property stays writable
        /// afterwards.
        /// </summary>
        public VssFarmConfigurationOrganizerEntry(string fileName, string friendlyName, string categoryName, string subCategoryName = null)
        {
            FileName = fileName;
            FriendlyName = friendlyName;
            CategoryName = categoryName;
            SubCategoryName = subCategoryName;
        }
    }
}
