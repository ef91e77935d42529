namespace Brabefen.Cloud.Core.Interfaces.Constants
{
   public enum PlatformResourceDeletionType
   {
      Soft,
      Hard,
      // the names the Google connector (050) uses
      SoftDelete = Soft,
      HardDelete = Hard,
      // the names the Exchange Online connector (090) uses: its default, Complete, moves to Deleted Items; Recycle deletes for good
      Recycle = Hard,
      Complete = Soft,
      // the names the OneDrive / SharePoint Online connectors (088) use
      RecycleBin = Soft,
      Permanent = Hard,
   }
}
