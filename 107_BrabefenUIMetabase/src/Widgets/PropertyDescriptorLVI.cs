using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Brabefen.Metabase;

namespace Brabefen.UI.Metabase.Widgets
{
    /// <summary>A property as a row of a property list, in PropertyManagerDialog's columns (name, display name, description,
    /// category, type, user defined, read only, displayed, can display); the property is its Tag.</summary>
    public class PropertyDescriptorLVI : ListViewItem
    {
        private bool m_isDisplayed = true;
        private bool m_canDisplay = true;

        public PropertyDescriptorLVI(ListView listView, PropertyDescriptor property)
        {
            if (listView.Columns.Count == 0)
                foreach (string column in new[] { "Name", "Display Name", "Description", "Category", "Type", "Is User Defined", "Is Read Only", "Is Displayed", "Can Display" })
                    listView.Columns.Add(column, 120);
            Tag = property;
            for (int i = 1; i < 9; i++)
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
            Text = property.Name;
            SubItems[1].Text = property.DisplayName;
            SubItems[2].Text = property.Description;
            SubItems[3].Text = property.Category;
            SubItems[4].Text = property.PropertyType == null ? "" : property.PropertyType.Name;
            SubItems[5].Text = IsCustomProperty ? "Yes" : "No";
            SubItems[6].Text = property.IsReadOnly ? "Yes" : "No";
            SubItems[7].Text = IsDisplayed ? "Yes" : "No";
            SubItems[8].Text = m_canDisplay ? "Yes" : "No";
            ForeColor = IsDisplayed ? SystemColors.WindowText : SystemColors.GrayText;
        }
    }
}
