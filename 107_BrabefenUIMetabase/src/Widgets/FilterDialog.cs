/*
 * Lets the user pick a kind of filter from a drop-down and shows that filter's control in the
 * settings panel. On Filter, it adds the control's FilterExpression to the item view and closes.
 * The filter controls are created once and kept as combo box items, so each keeps its own input
 * while the user switches between them. DataSource is pushed into all of them, and RecentSettings
 * saves or restores the chosen control type and every control's settings, keyed by control type.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Brabefen.UI.Metabase.Explorer;
using Brabefen.Metabase.Data;

namespace Brabefen.UI.Metabase.Widgets
{
    public partial class FilterDialog : Form
    {
        private MetabaseItemCollectionView m_datasource = null;
        /// <summary>
        /// Control now shown in the panel. Only the selection handler sets it; the Filter button
        /// and the RecentSettings getter read it.
        /// </summary>
        private FilterControl m_currentFilterControl;

        public FilterDialog()
        {
            InitializeComponent();
            InitializeFilterControls();
        }

        private void InitializeFilterControls()
        {
            w_cmbFilterType.DisplayMember = "ControlName";
            w_cmbFilterType.Items.Add(new PropertyFilterControl());
            w_cmbFilterType.Items.Add(new NodeTypeFilterControl());
            // Setting the index raises SelectedIndexChanged, which docks the first control and
            // sets m_currentFilterControl, so a current control exists from construction on.
            // DataSource is still null at that moment.
            w_cmbFilterType.SelectedIndex = 0;
        }

        public MetabaseItemCollectionView DataSource
        {
            get { return m_datasource; }
            set
            {
                m_datasource = value;
                UpdateDataSource();
            }
        }

        /// <summary>
        /// Pushes the view into every filter control, not only the shown one, so a later switch of
        /// filter type needs no extra step.
        /// </summary>
        public void UpdateDataSource()
        {
            foreach (FilterControl control in w_cmbFilterType.Items)
            {
                control.DataSource = m_datasource;
            }
        }

        /// <summary>
        /// A null expression adds nothing. The dialog closes either way, so one opening applies at
        /// most one filter.
        /// </summary>
        private void w_bFilter_Click(object sender, EventArgs e)
        {
            if (m_currentFilterControl != null)
            {
                FilterExpression filter = m_currentFilterControl.GetFilterExpression();
                if (filter != null)
                {
                    m_datasource.AddFilter(filter);
                }
            }
            Close();
        }

        public FilterDialogSettings RecentSettings
        {
            get
            {
                FilterDialogSettings settings = new FilterDialogSettings(m_currentFilterControl.GetType());
                foreach (FilterControl control in w_cmbFilterType.Items)
                {
                    if (control != null)
                    {
                        // If two controls share a type, the later one's settings overwrite the
                        // earlier entry.
                        if (settings.FilterControlSettings.ContainsKey(control.GetType()))
                        {
                            settings.FilterControlSettings[control.GetType()] = control.Settings;
                        }
                        else
                        {
                            settings.FilterControlSettings.Add(control.GetType(), control.Settings);
                        }
                    }
                }
                return settings;
            }
            set
            {
                FilterDialogSettings settings = value;
                // A null value leaves the dialog unchanged.
                if (settings == null)
                {
                    return;
                }

                if (settings.SelectedFilterControlType != null)
                {
                    foreach (FilterControl filterControl in w_cmbFilterType.Items)
                    {
                        if (filterControl != null && filterControl.GetType() == settings.SelectedFilterControlType)
                        {
                            // Setting SelectedItem raises the selection handler, which swaps the
                            // panel content and updates m_currentFilterControl.
                            w_cmbFilterType.SelectedItem = filterControl;
                            break;
                        }
                    }
                }

                if (settings.FilterControlSettings != null)
                {
                    // Saved types with no matching control are skipped. Controls whose type is not
                    // in the dictionary keep their current settings.
                    foreach (Type type in settings.FilterControlSettings.Keys)
                    {
                        foreach (FilterControl filterControl in w_cmbFilterType.Items)
                        {
                            if (filterControl != null && filterControl.GetType() == type)
                            {
                                filterControl.Settings = settings.FilterControlSettings[type];
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds the selected filter control type and one Settings object per control type, as
        /// produced and consumed by RecentSettings.
        /// </summary>
        public class FilterDialogSettings
        {
            private Type m_selectedFilterControlType;
            private Dictionary<Type, Object> m_filterControlSettings;

            public FilterDialogSettings(Type selectedFilterControlType)
            {
                m_selectedFilterControlType = selectedFilterControlType;
                m_filterControlSettings = new Dictionary<Type, object>();
            }

            public Dictionary<Type, Object> FilterControlSettings
            {
                get { return m_filterControlSettings; }
            }

            public Type SelectedFilterControlType
            {
                get { return m_selectedFilterControlType; }
                set { m_selectedFilterControlType = value; }
            }
        }

        private void w_cmbFilterType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The as-cast gives null for anything that is not a FilterControl, and then the panel
            // and current control stay as they were.
            FilterControl filterControl = w_cmbFilterType.SelectedItem as FilterControl;
            if (filterControl != null)
            {
                filterControl.DataSource = DataSource;
                filterControl.Dock = DockStyle.Fill;
                m_currentFilterControl = filterControl;
                w_panelFilterSettings.Controls.Clear();
                w_panelFilterSettings.Controls.Add(filterControl);
            }
        }
    }
}
