namespace Brabefen.Cloud.Core.Interfaces.Constants
{
   public enum PlatformResourceDeletionType
   {
      Soft,
      Hard
   }
}
