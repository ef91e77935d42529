using System.Collections.Generic;
using System.Linq;

namespace Brabefen.Metabase.Data
{
    /// <summary>Whether one workspace property shows in a view.</summary>
    public class ViewProperty
    {
        public ViewProperty(string name, bool isDisplayed)
        {
            Name = name;
            IsDisplayed = isDisplayed;
        }

        public string Name { get; set; }
        public bool IsDisplayed { get; set; }
        public int ColumnWidth { get; set; } = 100;

        /// <summary>The workspace property shown.</summary>
        public System.ComponentModel.PropertyDescriptor PropertyDescriptor { get; set; }
    }

    /// <summary>The properties of a view in display order.</summary>
    public class ViewPropertyList : List<ViewProperty>
    {
        public ViewProperty Find(string name)
        {
            return this.FirstOrDefault(p => p.Name == name);
        }

        public int DisplayCount
        {
            get { return this.Count(p => p.IsDisplayed); }
        }
    }

    /// <summary>A named choice of displayed properties.</summary>
    public class View
    {
        public View(string name)
        {
            Name = name;
            ViewProperties = new ViewPropertyList();
        }

        public string Name { get; set; }
        public bool ShowGridLines { get; set; } = true;
        public ViewPropertyList ViewProperties { get; private set; }
        public ViewList ParentList { get; internal set; }
    }

    /// <summary>A workspace's views and the one selected.</summary>
    public class ViewList : List<View>
    {
        private int m_selected;

        public View SelectedView
        {
            get { return Count == 0 ? null : this[m_selected < Count ? m_selected : 0]; }
            set { m_selected = IndexOf(value); }
        }

        public new void Add(View view)
        {
            view.ParentList = this;
            base.Add(view);
        }

        public View Find(string name)
        {
            return this.FirstOrDefault(v => v.Name == name);
        }

        public ViewList Clone()
        {
            ViewList copy = new ViewList { m_selected = m_selected };
            foreach (View view in this)
            {
                View viewCopy = new View(view.Name) { ShowGridLines = view.ShowGridLines };
                viewCopy.ViewProperties.AddRange(view.ViewProperties.Select(p => new ViewProperty(p.Name, p.IsDisplayed) { ColumnWidth = p.ColumnWidth, PropertyDescriptor = p.PropertyDescriptor }));
                copy.Add(viewCopy);
            }
            return copy;
        }
    }
}
