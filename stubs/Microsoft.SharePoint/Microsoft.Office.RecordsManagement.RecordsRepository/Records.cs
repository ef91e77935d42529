// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using Microsoft.SharePoint;

namespace Microsoft.Office.RecordsManagement.RecordsRepository
{
    /// <summary>In-place records: an item declared a record carries its declaration date in its properties,
    /// where SharePoint keeps it; declaring needs the site collection's in-place records feature.</summary>
    public static class Records
    {
        /// <summary>The site collection feature "In Place Records Management".</summary>
        private static readonly Guid InPlaceRecordsFeatureId = new Guid("da2e115b-07e4-49d9-bb2c-35e93bb9fca9");
        private const string DeclaredRecordProperty = "_vti_ItemDeclaredRecord";

        public static bool IsInPlaceRecordsEnabled(SPSite site)
        {
            return site != null && site.Features[InPlaceRecordsFeatureId] != null;
        }

        public static bool IsInPlaceRecordsEnabled(SPList list)
        {
            return list != null && list.ParentWeb != null && IsInPlaceRecordsEnabled(list.ParentWeb.Site);
        }

        public static bool IsRecord(SPListItem item)
        {
            return item != null && item.Properties[DeclaredRecordProperty] != null;
        }

        /// <exception cref="InvalidOperationException">In-place records are not enabled for the item's list.</exception>
        public static void DeclareItemAsRecord(SPListItem item)
        {
            if (item == null) throw new ArgumentNullException("item");
            if (!IsInPlaceRecordsEnabled(item.ParentList))
                throw new InvalidOperationException("In place records management is not enabled for the list " + item.ParentList.Title + ".");
            if (IsRecord(item)) return;
            item.Properties[DeclaredRecordProperty] = DateTime.UtcNow;
            item.SystemUpdate(false);
        }

        public static void UndeclareItemAsRecord(SPListItem item)
        {
            if (item == null) throw new ArgumentNullException("item");
            if (!IsRecord(item)) return;
            item.Properties.Remove(DeclaredRecordProperty);
            item.SystemUpdate(false);
        }
    }
}
