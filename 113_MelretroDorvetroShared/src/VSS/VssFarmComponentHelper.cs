/*
 * Decides how shadow-copy components appear and behave in restore. It reports whether a component
 * is a full-farm component, comes from the writer with id WriterIdSPVSSWriter, can be picked for
 * in-place restore, or is a search component. It also gives a component's display name, category
 * and category heading. Every check is static and reads only the component's concrete type, its
 * WriterId, Description prefix, stored DisplayName and Category, SelectableForRestore and size.
 * Null input gives false, empty or Unknown, except IsSelectableForInPlaceRestore, which returns
 * true.
 */
using System;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;

namespace Melretro.Dorvetro.Shared.VSS
{
    public static class VssFarmComponentHelper
    {
        #region Public methods

        /// <summary>
        /// Determines whether the specified VSS Component is full farm component.
        /// </summary>
        /// <param name="vssComponent">The VSS Component.</param>
        /// <returns>
        ///   <c>true</c> if the specified VSS Component is full farm component; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsFullFarmComponent(VssComponent vssComponent)
        {
            if (vssComponent != null)
            {
                var writerComponent = vssComponent as VssWriterComponent;
                if (writerComponent != null)
                {
                    // All three conditions must hold: the writer id is WriterIdSPVSSWriter, the
                    // component cannot be selected for restore on its own, and it is not a search
                    // component. Non-writer components always give false.
                    if (writerComponent.WriterId.Equals(SharedConstants.WriterIdSPVSSWriter) && ! writerComponent.SelectableForRestore && ! IsSearchComponent(vssComponent))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Determines whether [is SP VSS writer component] [the specified vss component].
        /// </summary>
        /// <param name="vssComponent">The VSS Component.</param>
        /// <returns>
        ///   <c>true</c> if [is SP VSS writer component] [the specified vss component]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSPVssWriterComponent(VssComponent vssComponent)
        {
            if (vssComponent != null)
            {
                var writerComponent = vssComponent as VssWriterComponent;
                if (writerComponent != null)
                {
                    // Only the writer id is checked, so this is true whether or not the component
                    // is selectable.
                    if (writerComponent.WriterId.Equals(SharedConstants.WriterIdSPVSSWriter))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Determines whether the specified VSS Component is selectable for in place restore.
        /// </summary>
        /// <param name="vssComponent">The VSS Component.</param>
        /// <returns>
        ///   <c>true</c> if the specified VSS Component is selectable for in place restore; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSelectableForInPlaceRestore(VssComponent vssComponent)
        {
            // There is no null check: a null argument makes both casts null, and the method
            // returns true.
            var writerComponent = vssComponent as VssWriterComponent;
            if (writerComponent != null)
            {
                // Registry, certificate authority and both IIS writer components are excluded from
                // in-place restore.
                if (writerComponent.WriterId.Equals(SharedConstants.WriterIdRegistryWriter) ||
                    writerComponent.WriterId.Equals(SharedConstants.WriterIdCertificateAuthorityWriter) ||
                    writerComponent.WriterId.Equals(SharedConstants.WriterIdIISConfigWriter) ||
                    writerComponent.WriterId.Equals(SharedConstants.WriterIdIISMetabaseWriter))
                {
                    return false;
                }
            }

            var nonWriterComponent = vssComponent as VssNonWriterComponent;
            // Plain non-writer components are excluded, but the VssAppServiceNonWriterComponent
            // subtype stays selectable. Any component not excluded by these two checks gets true.
            if (nonWriterComponent != null && !(nonWriterComponent is VssAppServiceNonWriterComponent))
                return false;

            return true;
        }

        /// <summary>
        /// Shared by the other methods here. Returns true when Description starts with "OSearch" or
        /// "SPSearch4".
        /// </summary>
        public static bool IsSearchComponent(VssComponent vssComponent)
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


        public static string GetDisplayName(this VssComponent vssComponent)
        {
            if(vssComponent != null)
            {
                // A stored display name wins. Otherwise search components show their Description,
                // and registry and IIS writers get fixed labels.
                if (!String.IsNullOrEmpty(vssComponent.DisplayName))
                    return vssComponent.DisplayName;

                if (IsSearchComponent(vssComponent))
                {
                    return vssComponent.Description;
                }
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
                // Example: 5,242,880 bytes / 1024 = 5120, then / 1024 = 5, so the result is
                // "Name(5 MB)" in the current culture's number format.
                if (vssComponent.TotalFileUncompressedBytes > 0)
                {
                    return String.Format("{0}({1} MB)", vssComponent.Name,
                                         (float) ((vssComponent.TotalFileUncompressedBytes/1024.0)/1024.0));
                }
                return vssComponent.Name;
            }
            // Null input gets an empty string, not null.
            return String.Empty;
        }
        
        public static VssComponentCategory GetComponentCategory(this VssComponent vssComponent)
        {
            if (vssComponent != null)
            {
                // Only a stored Unknown category falls through to the rules. They run in order, so
                // the first matching Description prefix wins over the writer id checks.
                if (vssComponent.Category != VssComponentCategory.Unknown)
                {
                    return vssComponent.Category;
                }
                //No writer id associated....
                if (vssComponent.Description.StartsWith("Configuration Database"))
                {
                    return VssComponentCategory.ConfigDatabase;
                }
                if (vssComponent.Description.StartsWith("Content Database"))
                {
                    return VssComponentCategory.ContentDatabase;
                }
                if (vssComponent.Description.StartsWith("Third Party Database"))
                {
                    return VssComponentCategory.ThirdPartyDatabase;
                }
                // Search components are categorized as ApplicationService here, not
                // SearchComponent as in OlderVssFarmComponentHelper.
                if (IsSearchComponent(vssComponent))
                {
                    return VssComponentCategory.ApplicationService;
                }
                if (vssComponent.Description.StartsWith("Generic Database"))
                {
                    return VssComponentCategory.ServiceApplicationDatabase;
                }
                // The registry writer maps to Registry, and both IIS writers map to IIS.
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

        public static string GetComponentCategoryDisplayName(VssComponent vssComponent)
        {
            if (vssComponent != null)
            {
                // This switches on the stored Category, not on GetComponentCategory. A component
                // whose Category is still Unknown gets an empty heading even if its Description
                // would classify it.
                switch (vssComponent.Category)
                {
                    // SearchComponent returns empty here, and Registry, IIS and Unknown also fall
                    // through to empty. Only the five database and service categories below get a
                    // heading.
                    case VssComponentCategory.SearchComponent:
                        return string.Empty;
                    case VssComponentCategory.ConfigDatabase:
                        return "Configuration Database";
                    case VssComponentCategory.ContentDatabase:
                        return "Content Databases";
                    case VssComponentCategory.ThirdPartyDatabase:
                        return "Third Party Databases";
                    case VssComponentCategory.ApplicationService:
                        return "Service Apps";
                    case VssComponentCategory.ServiceApplicationDatabase:
                        return "Service Applications";
                }
            }
            return String.Empty;
        }
        #endregion
    }
}
