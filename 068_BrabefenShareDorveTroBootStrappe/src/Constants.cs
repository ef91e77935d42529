/*
 * Holds the product name and user-facing message texts as compile-time constants, so each value is
 * copied into any code that uses it when that code is compiled.
 */
namespace Brabefen.ShareDorveTro.BootStrapper
{
    public class Constants
    {
        public const string PRODUCT_NAME = "Brabefen SharePoint Backup";

        public const string ELEVATED_PERMISSIONS_MESSAGE = "This requires elevated permissions to run.";

        public const string MOSS_VERSION_MESSAGE = "You cannot install Brabefen SharePoint Backup to 32 bit version.";

        public const string SHAREPOINT_NOT_FOUND_MESSAGE =
            "No installed version of SharePoint has been found.\nPlease install a compatible SharePoint version and try again.";

        public const string MINIMUMDOTNETFRAMEWORKVERSION =
            "Brabefen SharePoint Backup requires that your computer has the .Net Framework version 4.0 or later full version installed.";
    }
}
