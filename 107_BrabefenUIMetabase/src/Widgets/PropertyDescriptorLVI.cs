using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Brabefen.Metabase;

namespace Brabefen.UI.Metabase.Widgets
{
    /// <summary>A property as a row of a property list (name, type, category, shown); the property is its Tag.</summary>
    public class PropertyDescriptorLVI : ListViewItem
    {
        private bool m_isDisplayed = true;
        private bool m_canDisplay = true;

        public PropertyDescriptorLVI(ListView listView, PropertyDescriptor property)
        {
            if (listView.Columns.Count == 0)
                foreach (string column in new[] { "Name", "Type", "Category", "Displayed" })
                    listView.Columns.Add(column, 120);
            Tag = property;
            SubItems.Add("");
            SubItems.Add("");
            SubItems.Add("");
            Refresh();
        }

        public bool IsCustomProperty
        {
            get { return Tag is RecordPropertyDescriptor; }
        }

        public bool IsDisplayed
        {
            get { return m_isDisplayed && m_canDisplay; }
            set
            {
                m_isDisplayed = value;
                Refresh();
            }
        }

        /// <summary>False for a property the list's view has no field for: it can't be shown.</summary>
        public bool CanDisplay
        {
            get { return m_canDisplay; }
            set
            {
                m_canDisplay = value;
                Refresh();
            }
        }

        /// <summary>Puts the row in the list's group named by its text in the given column.</summary>
        public void GroupBy(int column)
        {
            if (ListView == null || column < 0 || column >= SubItems.Count)
                return;
            string key = SubItems[column].Text;
            ListViewGroup group = ListView.Groups[key] ?? ListView.Groups.Add(key, string.IsNullOrEmpty(key) ? "(none)" : key);
            Group = group;
        }

        public void Refresh()
        {
            PropertyDescriptor property = (PropertyDescriptor)Tag;
            Text = property.DisplayName;
            SubItems[1].Text = property.PropertyType == null ? "" : property.PropertyType.Name;
            SubItems[2].Text = property.Category;
            SubItems[3].Text = IsDisplayed ? "Yes" : "No";
            ForeColor = IsDisplayed ? SystemColors.WindowText : SystemColors.GrayText;
        }
    }
}
