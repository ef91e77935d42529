// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Microsoft.SharePoint
{
    /// <summary>The views of a list.</summary>
    public class SPViewCollection : List<SPView>
    {
        public enum SPViewType { Html = 1, Grid = 2049, Calendar = 524289, Recurrence = 8193, Chart = 131073, Gantt = 67108865 }

        public SPViewCollection(SPList list) { List = list; }

        public SPList List { get; private set; }

        /// <summary>The view with this id; throws when there is none.</summary>
        public SPView this[Guid id]
        {
            get
            {
                SPView view = Find(v => v.ID == id);
                if (view == null) throw new ArgumentException("Value does not fall within the expected range.", "id");
                return view;
            }
        }

        /// <summary>The view with this title; throws when there is none.</summary>
        public SPView this[string title]
        {
            get
            {
                SPView view = Find(v => v.Title == title);
                if (view == null) throw new ArgumentException("Value does not fall within the expected range.", "title");
                return view;
            }
        }

        public SPView Add(string strViewName, StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged, bool bMakeViewDefault)
        {
            return Add(strViewName, strCollViewFields, strQuery, iRowLimit, bPaged, bMakeViewDefault, SPViewType.Html, false);
        }

        /// <summary>Adds a view showing the given columns (internal names) with the given CAML query; a default view
        /// becomes the list's only one.</summary>
        public SPView Add(string strViewName, StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged, bool bMakeViewDefault, SPViewType type, bool bPersonalView)
        {
            var view = new SPView(this, strViewName)
            {
                Query = strQuery,
                RowLimit = iRowLimit,
                Paged = bPaged,
                DefaultView = bMakeViewDefault || Count == 0,
                Type = type.ToString().ToUpperInvariant(),
                PersonalView = bPersonalView,
            };
            if (strCollViewFields != null)
                foreach (string field in strCollViewFields) view.ViewFields.Add(field);
            Add(view);
            view.Update();
            return view;
        }

        public void Delete(Guid viewId) { Remove(this[viewId]); }

        /// <summary>The view type named by a view's Type ("HTML", "GRID", "CALENDAR"...); HTML when unknown.</summary>
        public static SPViewType StringToSPViewType(string type)
        {
            SPViewType viewType;
            return Enum.TryParse(type, true, out viewType) ? viewType : SPViewType.Html;
        }
    }
}
