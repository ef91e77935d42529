/*
 * Fills cascading drop-downs for connection, term store, group and term set, and stores the final
 * term set plus a multi-value flag as configuration values. Each combo's selection-change handler
 * clears every list below it, fills the next list from the chosen object, and calls
 * UpdateEnabling, so a level can only be picked once the level above has a selection. Small
 * wrapper structs stand in for taxonomy objects as combo items, giving display names and value
 * equality. Loading saved values works by selecting each level top-down, so the handlers fill each
 * list before the next selection is made in it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Taxonomy;
using Brabefen.UI.Metabase.DataTypes;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    public partial class SharePointTaxonomyValueConnectionDialog : SmartDataTypeConfigurationDialog
    {
        /// <summary>
        /// When true, UpdateEnabling locks every control whatever the current selections are.
        /// </summary>
        private bool m_bReadOnly;
        /// <summary>
        /// Cached selections read by the GetSelected methods; each handler resets its own cache
        /// before reading, so a cached value only lives until the next index change of its combo.
        /// </summary>
        private SPConnection m_spConnection;
        private SPTermStore m_termStore;
        private SPTermGroup m_group;

        public SharePointTaxonomyValueConnectionDialog()
        {
            // Fills the connection list, then applies enabling; with no selection yet only the
            // connection combo and the checkbox end up enabled.
            InitializeComponent();

            LoadSites();
            UpdateEnabling();
        }

        /// <summary>
        /// Adds one wrapper per connection returned by the utility, so the combo shows the wrapper
        /// and ConnectionWeb reads the connection back out of it.
        /// </summary>
        private void LoadSites()
        {
            foreach (SPWeb conn in SharePointConnectionDialogUtils.GetActiveSP2010WebConnections())
            {
                w_cmbSPConnection.Items.Add(new SharePointConnectionDialogUtils.SPConnectionWrapper(conn));
            }
        }

        /// <summary>
        /// Reads straight from the combo rather than the cache; null when nothing is selected.
        /// </summary>
        public SPConnection ConnectionWeb
        {
            get
            {
                if (w_cmbSPConnection.SelectedItem is SharePointConnectionDialogUtils.SPConnectionWrapper)
                {
                    return ((SharePointConnectionDialogUtils.SPConnectionWrapper)w_cmbSPConnection.SelectedItem).SPConnection;
                }

                return null;
            }
        }

        public SPTermStore TermStore
        {
            get
            {
                if (w_cmbTermStore.SelectedItem is TermStoreWrapper)
                {
                    return ((TermStoreWrapper)w_cmbTermStore.SelectedItem).TermStore;
                }

                return null;
            }
        }

        public SPTermGroup TermGroup
        {
            get
            {
                if (w_cmbGroup.SelectedItem is TermGroupWrapper)
                {
                    return ((TermGroupWrapper)w_cmbGroup.SelectedItem).TermGroup;
                }

                return null;
            }
        }

        /// <summary>
        /// Null unless a term set item is selected, so ConfigurationValues only has a term set to
        /// save after the full chain is chosen.
        /// </summary>
        public SPTermSet TermSet
        {
            get
            {
                if (w_cmbTermSet.SelectedItem is TermSetWrapper)
                {
                    return ((TermSetWrapper)w_cmbTermSet.SelectedItem).TermSet;
                }

                return null;
            }
            // Setting the connection index to -1 first clears the earlier choice through the
            // connection handler when a connection was selected.
            set
            {
                //Clear valued - not the best way
                w_cmbSPConnection.SelectedIndex = -1;

                if (value != null)
                {
                    SPTermSet termSet = value;
                    SPTermGroup group = value.TermGroup;
                    SPTermStore store = value.TermStore;
                    SPConnection connection = store.Connection;

                    // Order matters: each SelectedItem assignment fires that combo's handler,
                    // which fills the next combo, so the store must be selected only after the
                    // connection's handler has listed the stores, and so on down to the term set.
                    // New wrappers match the listed ones through the wrappers' Equals overrides.
                    w_cmbSPConnection.SelectedItem = new SharePointConnectionDialogUtils.SPConnectionWrapper(connection);
                    w_cmbTermStore.SelectedItem = new TermStoreWrapper(store);
                    w_cmbGroup.SelectedItem = new TermGroupWrapper(group);
                    w_cmbTermSet.SelectedItem = new TermSetWrapper(termSet);
                }
            }
        }

        /// <summary>
        /// Changing the mode reapplies the enabling rules at once, so it can be set after values
        /// are loaded.
        /// </summary>
        public override bool ReadOnly
        {
            get { return m_bReadOnly; }
            set
            {
                m_bReadOnly = value;
                UpdateEnabling();
            }
        }

        /// <summary>
        /// Runs when the user or the TermSet setter changes the connection; clears all three lower
        /// lists so no store, group or set from the previous connection stays selectable.
        /// </summary>
        private void w_cmbSPConnection_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_spConnection = null; //clear cache
            SPConnection connection = GetSelectedConnection();

            w_cmbTermStore.Items.Clear();
            w_cmbGroup.Items.Clear();
            w_cmbTermSet.Items.Clear();

            SPTermStoreCollection storesCollection = null;

            // Only web and server connections supply term stores; any other kind leaves the store
            // list empty, so the term store combo stays enabled but has nothing to select.
            if (connection is SPWeb)
            {
                storesCollection = ((SPWeb)connection).TermStores;
            }
            else if (connection is SPServer)
            {
                // The server is read through its SPBaseServer type to reach TermStores.
                storesCollection = ((SPBaseServer)((SPServer) connection)).TermStores;
            }

            if (storesCollection != null)
            {
                foreach (SPTermStore store in storesCollection)
                {
                    w_cmbTermStore.Items.Add(new TermStoreWrapper(store));
                }
            }

            UpdateEnabling();
        }

        /// <summary>
        /// Returns null when no wrapper is selected; otherwise reads the wrapper once and keeps it
        /// in m_spConnection until the next connection change clears it.
        /// </summary>
        private SPConnection GetSelectedConnection()
        {
            if (!(w_cmbSPConnection.SelectedItem is SharePointConnectionDialogUtils.SPConnectionWrapper))
            {
                return null;
            }

            if (m_spConnection == null)
            {
                m_spConnection = ((SharePointConnectionDialogUtils.SPConnectionWrapper)w_cmbSPConnection.SelectedItem).SPConnection;
            }

            return m_spConnection;
        }

        private SPTermStore GetSelectedTermStore()
        {
            if (!(w_cmbTermStore.SelectedItem is TermStoreWrapper))
            {
                return null;
            }

            if (m_termStore == null)
            {
                m_termStore = ((TermStoreWrapper)w_cmbTermStore.SelectedItem).TermStore;
            }

            return m_termStore;
        }

        /// <summary>
        /// Same cascade one level down: clears groups and term sets, then lists the groups of the
        /// chosen store.
        /// </summary>
        private void w_cmbTermStore_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_termStore = null; //clear cache
            SPTermStore store = GetSelectedTermStore();

            w_cmbGroup.Items.Clear();
            w_cmbTermSet.Items.Clear();

            // OK is switched off while the lower lists are empty; UpdateEnabling then decides its
            // final state from the term set selection.
            w_bOk.Enabled = false;

            if (store != null)
            foreach (SPTermGroup group in store.Groups)
            {
                w_cmbGroup.Items.Add(new TermGroupWrapper(group));
            }

            UpdateEnabling();
        }

        /// <summary>
        /// Lists the term sets of the newly chosen group after clearing the old ones.
        /// </summary>
        private void w_cmbGroup_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_group = null; //clear cache
            SPTermGroup group = GetSelectedGroup();

            w_cmbTermSet.Items.Clear();
            
            if (group != null)
            foreach (SPTermSet termSet in group.TermSets)
            {
                w_cmbTermSet.Items.Add(new TermSetWrapper(termSet));
            }

            UpdateEnabling();
        }

        private SPTermGroup GetSelectedGroup()
        {
            if (!(w_cmbGroup.SelectedItem is TermGroupWrapper))
            {
                return null;
            }

            if (m_group == null)
            {
                m_group = ((TermGroupWrapper)w_cmbGroup.SelectedItem).TermGroup;
            }

            return m_group;
        }

        /// <summary>
        /// Nothing depends on the term set choice except the enabling of OK, so only the enabling
        /// is refreshed.
        /// </summary>
        private void w_cmbTermSet_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateEnabling();
        }

        /// <summary>
        /// For example, with a connection and store chosen but no group, the group combo is
        /// enabled, the term set combo and OK are not.
        /// </summary>
        private void UpdateEnabling()
        {
            if (m_bReadOnly)
            {
                w_cmbSPConnection.Enabled = false;
                w_cmbTermStore.Enabled = false;
                w_cmbGroup.Enabled = false;
                w_cmbTermSet.Enabled = false;
                w_bOk.Enabled = false;
                w_cbMultiValue.Enabled = false;

                // Read-only mode turns the dialog into a viewer: OK is hidden and Cancel
                // relabelled so the only action is to close.
                w_bOk.Visible = false;
                w_bCancel.Text = "Close";
            }
            else
            {
                w_cmbSPConnection.Enabled = true;
                w_cmbTermStore.Enabled = (w_cmbSPConnection.SelectedIndex >= 0);
                w_cmbGroup.Enabled = (w_cmbTermStore.SelectedIndex >= 0);
                w_cmbTermSet.Enabled = (w_cmbGroup.SelectedIndex >= 0);
                w_cbMultiValue.Enabled = true;
                w_bOk.Enabled = (w_cmbTermSet.SelectedIndex >= 0);
                w_bOk.Visible = true;
                w_bCancel.Text = "Cancel";
            }
        }

        public override Dictionary<string, string> ConfigurationValues
        {
            get
            {
                Dictionary<string, string> configurationValues = new Dictionary<string, string>();
                // The selected term set is serialized to XML under TaxonomyConnection; MultiValue
                // holds the checkbox as bool.ToString text, for example "True".
                SPTermSetConnection termSetConn = new SPTermSetConnection(TermSet);

                configurationValues.Add("TaxonomyConnection", termSetConn.ToXML());
                configurationValues.Add("MultiValue", w_cbMultiValue.Checked.ToString());

                return configurationValues;
            }
            set
            {
                // A null dictionary changes nothing, and each missing key leaves its control as it
                // was.
                if (value == null)
                    return;

                if (value.ContainsKey("TaxonomyConnection"))
                {
                    string taxonomyConnection = value["TaxonomyConnection"];
                    XmlNode taxonomyXmlNode = Brabefen.Utilities.XmlUtility.StringToXmlNode(taxonomyConnection);

                    if (taxonomyXmlNode != null)
                    {
                        SPTermSetConnection taxonomyConn = new SPTermSetConnection(taxonomyXmlNode);
                        // The connection is registered with the manager before the term set is
                        // looked up by its ID, so the lookup can resolve it; the result goes
                        // through the TermSet setter, which selects every level in the combos.
                        SPTermSetConnectionManager.Instance.AddConnection(taxonomyConn);
                        TermSet = SPTermSetConnectionManager.Instance.GetTermSet(taxonomyConn.TermSetID, true);
                    }
                }

                if (value.ContainsKey("MultiValue"))
                {
                    bool result = false;

                    // TryParse ignores case, so "true" and "TRUE" check the box; any text it
                    // cannot parse leaves result false and unchecks it.
                    bool.TryParse(value["MultiValue"], out result);

                    w_cbMultiValue.Checked = result;
                }
            }
        }

        #region Term Store Wrapper
        /// <summary>
        /// Wraps a term store as a combo item so the list shows its name and so a new wrapper over
        /// an equal store matches an existing item.
        /// </summary>
        private struct TermStoreWrapper : IEquatable<TermStoreWrapper>
        {
            private SPTermStore m_termStore;

            public TermStoreWrapper(SPTermStore termStore)
            {
                m_termStore = termStore;
            }

            public SPTermStore TermStore
            {
                get { return m_termStore; }
            }

            public override string ToString()
            {
                // The combo displays each item through ToString, so this is the text the user
                // sees.
                return m_termStore.Name;
            }

            #region IEquatable<TermStoreWrapper> Members

            /// <summary>
            /// Wrappers differ when exactly one side is null; otherwise the stores' own Equals
            /// decides.
            /// </summary>
            public bool Equals(TermStoreWrapper other)
            {
                if ((m_termStore == null) != (other.m_termStore == null))
                {
                    return false;
                }
                else
                {
                    return m_termStore.Equals(other.m_termStore);
                }
            }

            /// <summary>
            /// Anything that is not a TermStoreWrapper, including null, is unequal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is TermStoreWrapper))
                {
                    return false;
                }
                else
                {
                    return this.Equals((TermStoreWrapper)obj);
                }
            }
            #endregion
        }
        #endregion

        #region Term Group Wrapper
        /// <summary>
        /// Same role as TermStoreWrapper for term groups, shown by name and matched by the group's
        /// Equals.
        /// </summary>
        private struct TermGroupWrapper : IEquatable<TermGroupWrapper>
        {
            private SPTermGroup m_termGroup;

            public TermGroupWrapper(SPTermGroup termGroup)
            {
                m_termGroup = termGroup;
            }

            public SPTermGroup TermGroup
            {
                get { return m_termGroup; }
            }

            public override string ToString()
            {
                return m_termGroup.Name;
            }

            #region IEquatable<TermGroupWrapper> Members

            /// <summary>
            /// Unequal when only one side holds a group; otherwise delegates to the group's Equals.
            /// </summary>
            public bool Equals(TermGroupWrapper other)
            {
                if ((m_termGroup == null) != (other.m_termGroup == null))
                {
                    return false;
                }
                else
                {
                    return m_termGroup.Equals(other.m_termGroup);
                }
            }

            public override bool Equals(object obj)
            {
                if (!(obj is TermGroupWrapper))
                {
                    return false;
                }
                else
                {
                    return this.Equals((TermGroupWrapper)obj);
                }
            }

            #endregion
        }
        #endregion

        #region Term Set Wrapper
        /// <summary>
        /// Same role for term sets; the TermSet property reads the selected set back through this
        /// wrapper.
        /// </summary>
        private struct TermSetWrapper : IEquatable<TermSetWrapper>
        {
            private SPTermSet m_termSet;

            public TermSetWrapper(SPTermSet termSet)
            {
                m_termSet = termSet;
            }

            public SPTermSet TermSet
            {
                get { return m_termSet; }
            }

            public override string ToString()
            {
                return m_termSet.Name;
            }

            #region IEquatable<TermSetWrapper> Members

            /// <summary>
            /// Unequal when only one side holds a term set; otherwise delegates to the term set's
            /// Equals, which lets the TermSet setter select a freshly wrapped set.
            /// </summary>
            public bool Equals(TermSetWrapper other)
            {
                if ((m_termSet == null) != (other.m_termSet == null))
                {
                    return false;
                }
                else
                {
                    return m_termSet.Equals(other.m_termSet);
                }
            }

            public override bool Equals(object obj)
            {
                if (!(obj is TermSetWrapper))
                {
                    return false;
                }
                else
                {
                    return this.Equals((TermSetWrapper)obj);
                }
            }

            #endregion
        }
        #endregion
    }
}
