namespace Brabefen.Cloud.Core.Interfaces.Constants
{
   public enum PlatformResourceDeletionType
   {
      Soft,
      Hard,
      // the names the Google connector (050) uses
      SoftDelete = Soft,
      HardDelete = Hard,
   }
}
