// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The farm's quota templates, found by name; adding one replaces the template of the same name.</summary>
    public class SPQuotaTemplateCollection : Collection<SPQuotaTemplate>
    {
        /// <summary>The template with this name, or null.</summary>
        public SPQuotaTemplate this[string name]
        {
            get { return this.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        protected override void InsertItem(int index, SPQuotaTemplate item)
        {
            var existing = this[item.Name];
            if (existing != null)
            {
                if (item.QuotaID == 0) item.QuotaID = existing.QuotaID;
                if (existing != item) SetItem(IndexOf(existing), item);
                return;
            }
            if (item.QuotaID == 0) item.QuotaID = (ushort)(this.Select(t => (int)t.QuotaID).DefaultIfEmpty(0).Max() + 1);
            base.InsertItem(index, item);
        }
    }
}
