/*
 * Names and categorizes shadow-copy components using only what older backup sets carry: a stored
 * display name or category, the Description prefix and the writer id. Both public methods return a
 * value already stored on the component and apply pattern rules only when it is missing. The rules
 * match VssFarmComponentHelper with two differences: GetComponentCategory here maps search
 * components to SearchComponent, and it has no Third Party Database rule. Both public members
 * carry the Obsolete attribute, so any call raises a compiler warning.
 */
using System;

namespace Melretro.Dorvetro.Shared.VSS
{
    /// <summary>
    /// This class has been created to support restore process that reads backupsets taken with SPBackup older than 6.0.0.0 version.
    /// Before 6.0.0.0 version, the display name was built by SPBackup during restore, this class has exactly the same logic and should 
    /// be used only to support backupsets taken with SPBackup older than 6.0.0.0.
    /// Use VssFarmComponentHelper class with your backupsets taken with 6.0.0.0 or superior.
    /// </summary>
    [Obsolete("This class is deprecated, do not uset it unless your are dealing with older backupsets.")]
    public static class OlderVssFarmComponentHelper
    {
        #region Private methods
        /// <summary>
        /// Returns true when Description starts with "OSearch" or "SPSearch4". A null component
        /// gives false.
        /// </summary>
        private static bool IsSearchComponent(VssComponent vssComponent)
        {
            if (vssComponent != null)
            {
                if (vssComponent.Description.StartsWith("OSearch") || vssComponent.Description.StartsWith("SPSearch4"))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// This method should be used in new restore process only to support backupsets taken with SPBackup older than 6.0.0.0.
        /// Use VssFarmComponentHelper.GetDisplayName instead in your application.
        /// </summary>
        [Obsolete("Use this method only with backupsets taken with SPBackup inferior than 6.0.0.0 version.")]
        public static string GetDisplayName(VssComponent vssComponent)
        {
            if(vssComponent != null)
            {
                // A display name already stored on the component wins over every rule below.
                if (!String.IsNullOrEmpty(vssComponent.DisplayName))
                    return vssComponent.DisplayName;

                // Search components are shown by their full Description.
                if (IsSearchComponent(vssComponent))
                {
                    return vssComponent.Description;
                }
                // Only writer components have a WriterId. The registry writer and the two IIS
                // writers get fixed labels.
                var wc = vssComponent as VssWriterComponent;
                if (wc != null)
                {
                    if (wc.WriterId.Equals(SharedConstants.WriterIdRegistryWriter))
                    {
                        return "SharePoint Registry";
                    }
                    if (wc.WriterId.Equals(SharedConstants.WriterIdIISConfigWriter))
                    {
                        return "IIS Configuration";
                    }
                    if (wc.WriterId.Equals(SharedConstants.WriterIdIISMetabaseWriter))
                    {
                        return "IIS Metabase";
                    }
                }
                // Size suffix example: 2,097,152 bytes / 1024 = 2048, then / 1024 = 2, giving
                // "Name(2 MB)". The float is formatted with the current culture. A size of 0
                // returns just the Name.
                if (vssComponent.TotalFileUncompressedBytes > 0)
                {
                    return String.Format("{0}({1} MB)", vssComponent.Name,
                                         (float) ((vssComponent.TotalFileUncompressedBytes/1024.0)/1024.0));
                }
                return vssComponent.Name;
            }
            // A null component gets an empty string rather than null.
            return String.Empty;
        }
        /// <summary>
        /// This method should be used in new restore process only to support backupsets taken with SPBackup older than 6.0.0.0.
        /// Use VssFarmComponentHelper.GetComponentCategory instead in your application.
        /// </summary>
        [Obsolete("Use this method only with backupsets taken with SPBackup inferior than 6.0.0.0 version.")]
        public static VssComponentCategory GetComponentCategory(VssComponent vssComponent)
        {
            if (vssComponent != null)
            {
                // A category already stored on the component is returned unchanged, so the rules
                // below only run when it is Unknown.
                if (vssComponent.Category != VssComponentCategory.Unknown)
                {
                    return vssComponent.Category;
                }
                //No writer id associated....
                if (vssComponent.Description.StartsWith("Configuration Database"))
                {
                    return VssComponentCategory.ConfigDatabase;
                }
                // Rules run in order, so the first matching Description prefix wins, and all
                // Description rules are checked before any writer id rule.
                if (vssComponent.Description.StartsWith("Content Database"))
                {
                    return VssComponentCategory.ContentDatabase;
                }
                // Here search components map to SearchComponent, while VssFarmComponentHelper maps
                // them to ApplicationService.
                if (IsSearchComponent(vssComponent))
                {
                    return VssComponentCategory.SearchComponent;
                }
                if (vssComponent.Description.StartsWith("Generic Database"))
                {
                    return VssComponentCategory.ServiceApplicationDatabase;
                }
                // The registry writer maps to Registry, and both IIS writers share the IIS
                // category.
                var wc = vssComponent as VssWriterComponent;
                if (wc != null)
                {
                    if (wc.WriterId.Equals(SharedConstants.WriterIdRegistryWriter))
                    {
                        return VssComponentCategory.Registry;
                    }
                    if (wc.WriterId.Equals(SharedConstants.WriterIdIISConfigWriter) ||
                        wc.WriterId.Equals(SharedConstants.WriterIdIISMetabaseWriter))
                    {
                        return VssComponentCategory.IIS;
                    }
                }
            }
            // Null components and components that match no rule get Unknown.
            return VssComponentCategory.Unknown;
        }
    }
}
