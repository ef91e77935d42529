/*
 * Collects a column's name, display name, category, description and data type, and turns them into
 * a RecordPropertyDescriptor. The constructor fills the type list and the category list once, from
 * the built-in types, the smart types and the existing list's categories. A single settings
 * dictionary is shared by the Property setter, the type-change handler, the settings button and
 * the OK check. Picking a configurable type clears that dictionary and opens its settings dialog
 * at once. Loading an existing descriptor locks the name and type, which also makes the settings
 * dialog read-only.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Brabefen.Metabase;
using Brabefen.UI.Metabase.DataTypes;
using Brabefen.UI.WinForms;
using Brabefen.Metabase.DataTypes;
using System.Collections.Generic;
using System.Configuration;
using Brabefen.Licensing;
using System.Reflection;

namespace Brabefen.UI.Metabase.Widgets
{
	public class PropertyEditDialog : System.Windows.Forms.Form
	{

        #region Lists

        /// <summary>
        /// Null or empty offers every type; otherwise only the types listed here appear in the type
        /// list.
        /// </summary>
        private readonly Type[] m_typeFilter;
        private RecordPropertyDescriptorList m_list;
        #endregion

        private System.Windows.Forms.Button w_btnOK;
		private System.Windows.Forms.Button w_btnCancel;
		private System.Windows.Forms.Label w_label1;
		private System.Windows.Forms.Label w_label2;
		private System.Windows.Forms.TextBox w_txtPropertyName;
		private System.Windows.Forms.TextBox w_txtDisplayName;
		private System.Windows.Forms.TextBox w_txtDescription;
		private System.Windows.Forms.ComboBox w_comboBoxType;
		private System.Windows.Forms.Label w_label3;
		private System.Windows.Forms.Label w_label4;

		private System.Windows.Forms.Label w_label5;
		private System.Windows.Forms.CheckBox w_checkBoxAddToSelectedView;
		private System.Windows.Forms.ComboBox w_comboBoxCategory;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Button w_bConfig;
        /// <summary>
        /// False by default, so the add-to-view checkbox stays hidden unless ShowAddToView is set
        /// to true.
        /// </summary>
        private bool m_bShowAddToSelectedView = false;

        public PropertyEditDialog(RecordPropertyDescriptorList list)
            : this(list, null)
        {

        }

        /// <summary>
        /// Settings of the selected configurable type. It is cleared on every enabled type change
        /// and replaced by the settings dialog's dictionary when that dialog returns OK; the
        /// Property getter copies it into the new descriptor.
        /// </summary>
        private Dictionary<string, string> m_configurationValues = new Dictionary<string, string>();
        public PropertyEditDialog(RecordPropertyDescriptorList list, Type[] typeFilter)
		{
            m_typeFilter = typeFilter;
            m_list = list;
			// Required designer support
			InitializeComponent();
			// These need the controls from InitializeComponent. UpdatePropertyTypes selects index
			// 0, which raises SelectedIndexChanged, so a configurable first type opens its
			// settings dialog while the form is being built. The filter must match at least one
			// offered type, or selecting index 0 of the empty list throws.
			UpdatePropertyTypes();
			UpdateCategories();
            w_checkBoxAddToSelectedView.Visible = m_bShowAddToSelectedView;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Web Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PropertyEditDialog));
			this.w_btnOK = new System.Windows.Forms.Button();
			this.w_btnCancel = new System.Windows.Forms.Button();
			this.w_label1 = new System.Windows.Forms.Label();
			this.w_label2 = new System.Windows.Forms.Label();
			this.w_txtPropertyName = new System.Windows.Forms.TextBox();
			this.w_txtDisplayName = new System.Windows.Forms.TextBox();
			this.w_txtDescription = new System.Windows.Forms.TextBox();
			this.w_comboBoxType = new System.Windows.Forms.ComboBox();
			this.w_label3 = new System.Windows.Forms.Label();
			this.w_label4 = new System.Windows.Forms.Label();
			this.w_label5 = new System.Windows.Forms.Label();
			this.w_checkBoxAddToSelectedView = new System.Windows.Forms.CheckBox();
			this.w_comboBoxCategory = new System.Windows.Forms.ComboBox();
			this.w_bConfig = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// w_btnOK
			// 
			resources.ApplyResources(this.w_btnOK, "w_btnOK");
			this.w_btnOK.Name = "w_btnOK";
			this.w_btnOK.Click += new System.EventHandler(this.On_btnOK_Click);
			// 
			// w_btnCancel
			// 
			resources.ApplyResources(this.w_btnCancel, "w_btnCancel");
			this.w_btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.w_btnCancel.Name = "w_btnCancel";
			// 
			// w_label1
			// 
			resources.ApplyResources(this.w_label1, "w_label1");
			this.w_label1.Name = "w_label1";
			// 
			// w_label2
			// 
			resources.ApplyResources(this.w_label2, "w_label2");
			this.w_label2.Name = "w_label2";
			// 
			// w_txtPropertyName
			// 
			resources.ApplyResources(this.w_txtPropertyName, "w_txtPropertyName");
			this.w_txtPropertyName.Name = "w_txtPropertyName";
			// 
			// w_txtDisplayName
			// 
			resources.ApplyResources(this.w_txtDisplayName, "w_txtDisplayName");
			this.w_txtDisplayName.Name = "w_txtDisplayName";
			// 
			// w_txtDescription
			// 
			resources.ApplyResources(this.w_txtDescription, "w_txtDescription");
			this.w_txtDescription.Name = "w_txtDescription";
			// 
			// w_comboBoxType
			// 
			resources.ApplyResources(this.w_comboBoxType, "w_comboBoxType");
			this.w_comboBoxType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.w_comboBoxType.Name = "w_comboBoxType";
			this.w_comboBoxType.SelectedIndexChanged += new System.EventHandler(this.w_comboBoxType_SelectedIndexChanged);
			// 
			// w_label3
			// 
			resources.ApplyResources(this.w_label3, "w_label3");
			this.w_label3.Name = "w_label3";
			// 
			// w_label4
			// 
			resources.ApplyResources(this.w_label4, "w_label4");
			this.w_label4.Name = "w_label4";
			// 
			// w_label5
			// 
			resources.ApplyResources(this.w_label5, "w_label5");
			this.w_label5.Name = "w_label5";
			// 
			// w_checkBoxAddToSelectedView
			// 
			resources.ApplyResources(this.w_checkBoxAddToSelectedView, "w_checkBoxAddToSelectedView");
			this.w_checkBoxAddToSelectedView.Checked = true;
			this.w_checkBoxAddToSelectedView.CheckState = System.Windows.Forms.CheckState.Checked;
			this.w_checkBoxAddToSelectedView.Name = "w_checkBoxAddToSelectedView";
			// 
			// w_comboBoxCategory
			// 
			resources.ApplyResources(this.w_comboBoxCategory, "w_comboBoxCategory");
			this.w_comboBoxCategory.Name = "w_comboBoxCategory";
			this.w_comboBoxCategory.Sorted = true;
			// 
			// w_bConfig
			// 
			resources.ApplyResources(this.w_bConfig, "w_bConfig");
			this.w_bConfig.Name = "w_bConfig";
			this.w_bConfig.UseVisualStyleBackColor = true;
			this.w_bConfig.Click += new System.EventHandler(this.w_bConfig_Click);
			// 
			// PropertyEditDialog
			// 
			this.AcceptButton = this.w_btnOK;
			resources.ApplyResources(this, "$this");
			this.CancelButton = this.w_btnCancel;
			this.Controls.Add(this.w_bConfig);
			this.Controls.Add(this.w_comboBoxCategory);
			this.Controls.Add(this.w_checkBoxAddToSelectedView);
			this.Controls.Add(this.w_txtDescription);
			this.Controls.Add(this.w_txtDisplayName);
			this.Controls.Add(this.w_txtPropertyName);
			this.Controls.Add(this.w_label5);
			this.Controls.Add(this.w_label4);
			this.Controls.Add(this.w_label3);
			this.Controls.Add(this.w_comboBoxType);
			this.Controls.Add(this.w_label2);
			this.Controls.Add(this.w_label1);
			this.Controls.Add(this.w_btnCancel);
			this.Controls.Add(this.w_btnOK);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PropertyEditDialog";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private RecordPropertyDescriptor m_property;

		public RecordPropertyDescriptor Property
		{
			// Loads an existing descriptor for editing. The type list is disabled before
			// PropertyType is set, so the change handler returns early: it neither clears the
			// settings copied below nor opens the settings dialog.
			set
			{
				this.w_txtPropertyName.Text = value.Name;
				this.w_txtDisplayName.Text = value.DisplayName;
				this.w_comboBoxCategory.Text = value.Category;
				this.w_txtDescription.Text = value.Description;
				this.w_txtPropertyName.Enabled = false;
				this.w_comboBoxType.Enabled = false;
                this.PropertyType = value.PropertyType;
                m_configurationValues.Clear();
                foreach (string sKey in value.Configuration.Keys)
                {
                    m_configurationValues.Add(sKey, value.Configuration[sKey]);
                }
                // Stays enabled for configurable types in edit mode, where the settings dialog
                // opens read-only.
                this.w_bConfig.Enabled = typeof(ISmartDataType).IsAssignableFrom(this.PropertyType);
			}
			// Returns null when no type is selected. Otherwise it builds the descriptor on the
			// first call and caches it, so later edits to the fields do not reach an already
			// returned descriptor.
			get
			{
                TypeListItem item = (TypeListItem)this.w_comboBoxType.SelectedItem;
                if (item == null)
                    return null;
				if (m_property == null)
				{
					// Only the name is trimmed; the display name, category and description are
					// passed as typed.
					m_property = new RecordPropertyDescriptor(this.w_txtPropertyName.Text.Trim(), item.Type, null);
					m_property.SetDisplayName(this.w_txtDisplayName.Text);
					m_property.SetCategory(this.w_comboBoxCategory.Text);					
					m_property.SetDescription(this.w_txtDescription.Text);                    
					foreach (string sKey in m_configurationValues.Keys)
					{
                        m_property.Configuration[sKey] = m_configurationValues[sKey];
					}                   
				}
				return m_property;
			}
		}

		public string Category
		{
			set
			{
				this.w_comboBoxCategory.Text = value;
			}
			get
			{
				return this.w_comboBoxCategory.Text;
			}
		}

		public string Description
		{
			get
			{
				return this.w_txtDescription.Text;
			}
			set
			{
				this.w_txtDescription.Text = value;
			}
		}

		public string PropertyName
		{
			get
			{
				return this.w_txtPropertyName.Text;
			}
			set
			{
				this.w_txtPropertyName.Text = value;
			}
		}

		public string DisplayName
		{
			get
			{
				return this.w_txtDisplayName.Text;
			}
			set
			{
				this.w_txtDisplayName.Text = value;
			}
		}

		public Type PropertyType
		{
			set
			{
				// Matches items by Type identity. A type with no item, for example one excluded by
				// the filter, leaves the current selection unchanged.
				foreach (TypeListItem item in this.w_comboBoxType.Items)
				{
					if (value == item.Type)
					{
						this.w_comboBoxType.SelectedItem = item;
						break;
					}
				}
			}
			get
			{
				TypeListItem item = this.w_comboBoxType.SelectedItem as TypeListItem;
				if (item == null)
					return null;
				return item.Type;
			}
		}

        public bool ShowAddToView
        {
            // Keeps the field and the checkbox visibility in step, because the constructor applies
            // the field only once.
            set
            {
                m_bShowAddToSelectedView = value;
                w_checkBoxAddToSelectedView.Visible = m_bShowAddToSelectedView;
            }
            get
            {
                return m_bShowAddToSelectedView;
            }
        }


		public bool AddToSelectedView
		{
			get
			{
				return this.w_checkBoxAddToSelectedView.Checked;
			}
			set
			{
				this.w_checkBoxAddToSelectedView.Checked = value;
			}
		}

		public bool EnableType
		{
			get
			{
				return this.w_comboBoxType.Enabled;
			}
			// Disabling the type list also makes ShowConfigurationDialog open the settings dialog
			// read-only and stops the change handler from clearing the settings.
			set
			{
				this.w_comboBoxType.Enabled = value;
			}
		}

		private void UpdatePropertyTypes()
		{
			// Built-in types come first in a fixed order, then smart types in the order they are
			// loaded, and each one must pass the filter. With a filter of int and DateTime, only
			// "Integer" and "Date/Time" are listed.
			w_comboBoxType.Items.Clear();
            List<Type> filter = new List<Type>();
            if (m_typeFilter != null)
                filter.AddRange(m_typeFilter);
			AddTypeToComboBox(w_comboBoxType, "String", typeof(string), filter);
			AddTypeToComboBox(w_comboBoxType, "Long String (> 256 characters)", typeof(TextMoniker), filter);
			AddTypeToComboBox(w_comboBoxType, "Integer", typeof(int), filter);
			AddTypeToComboBox(w_comboBoxType, "Decimal", typeof(decimal), filter);
			AddTypeToComboBox(w_comboBoxType, "Boolean", typeof(bool), filter);
            AddTypeToComboBox(w_comboBoxType, "Date/Time", typeof(DateTime), filter);
            AddTypeToComboBox(w_comboBoxType, "Url", typeof(Url), filter);

            bool isFileShareUI = IsFileShareEdition();
            Type[] smartDataTypes = DataTypeUtils.LoadSmartDataTypes();
            string displayName;
            foreach (Type smartDataType in smartDataTypes)
            {
                displayName = DataTypeUtils.ReadDisplayNameAttribute(smartDataType);
                // Outside the file-share edition, the two smart types with these display names are
                // left out of the list.
                if (!isFileShareUI && (displayName == "SharePoint Choice" || displayName == "SharePoint Lookup"))
                    continue;     //do not show in selection for UI.Metabase 
                else
                    AddTypeToComboBox(w_comboBoxType, displayName, smartDataType, filter);
            }

			w_comboBoxType.SelectedIndex = 0;
		}

		private static TypeListItem AddTypeToComboBox(ComboBox comboBox, string sTypeDisplay, Type type, List<Type> filter)
		{
			// An empty filter accepts every type. The returned item is null when the type is
			// filtered out.
			if (filter.Count > 0 && !filter.Contains(type))
				return null;
			TypeListItem item = new TypeListItem(sTypeDisplay, type);
			comboBox.Items.Add(item);	
			return item;
		}

		/// <summary>
		/// The combo box shows ToString, and the OK check uses it to name the type in its warning.
		/// </summary>
		private class TypeListItem
		{
			private readonly string m_sDisplayName;
			private readonly Type m_type;
			public TypeListItem(string sDisplayName, Type type)
			{
				m_sDisplayName = sDisplayName;
				m_type = type;
			}

			public Type Type
			{
				get { return m_type; }
			}

			public override string ToString()
			{
				return m_sDisplayName;
			}

			public override int GetHashCode()
			{
				return m_type.GetHashCode();
			}
		}

		private void UpdateCategories()
		{
			w_comboBoxCategory.Items.Clear();
            // Tracks the categories already added so that each one appears only once; the combo
            // box is Sorted, so it shows them alphabetically whatever order the list has.
            Hashtable hCategories = new Hashtable();
			foreach(System.ComponentModel.PropertyDescriptor prop in this.m_list)
			{
                if (!hCategories.ContainsKey(prop.Category))
                {                    
                    hCategories.Add(prop.Category, true);
					w_comboBoxCategory.Items.Add(prop.Category);					
				}
			}
		}

		private void On_btnOK_Click(object sender, System.EventArgs e)
		{
			try
			{
                // A configurable type with no settings blocks OK. For example, if the user picks a
                // smart type and cancels its settings dialog, the warning names that type, and
                // DialogResult.None keeps this dialog open.
                if (this.w_bConfig.Enabled && this.m_configurationValues.Count == 0)
                {
                    TypeListItem item = this.w_comboBoxType.SelectedItem as TypeListItem;
                    throw new ArgumentException("The " + item + " column has not been configured.");
                }
				// Builds and caches the descriptor; any exception it raises ends up in the warning
				// below.
				RecordPropertyDescriptor prop = this.Property;
				DialogResult = DialogResult.OK;
			}
			catch(Exception ex)
			{
				FlatXtraMessageBox.Show(ex.Message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				DialogResult = DialogResult.None;
			}
		}

		private void w_comboBoxType_SelectedIndexChanged(object sender, EventArgs e)
		{
            // A disabled list means the type was set in code, for example when a descriptor is
            // loaded, so the existing settings are kept.
            if (!this.w_comboBoxType.Enabled)
                return;
            m_configurationValues.Clear();
            TypeListItem selectedItem = this.w_comboBoxType.SelectedItem as TypeListItem;
            if (selectedItem == null)
                return;
            // Any type implementing ISmartDataType counts as configurable; every other type
            // disables the settings button.
            if (typeof(ISmartDataType).IsAssignableFrom(selectedItem.Type))
            {
                this.w_bConfig.Enabled = true;
                ShowConfigurationDialog(selectedItem.Type);
            }
            else
                this.w_bConfig.Enabled = false;
		}

        private void w_bConfig_Click(object sender, EventArgs e)
        {
            TypeListItem selectedItem = this.w_comboBoxType.SelectedItem as TypeListItem;
            if (selectedItem == null)
                return;
            ShowConfigurationDialog(selectedItem.Type);
        }

        private void ShowConfigurationDialog(Type smartDataType)
        {
            bool bReadOnly = !w_comboBoxType.Enabled;
            using (SmartDataTypeConfigurationDialog dlg = SmartDataTypeUtils.GetConfigurationDialog(smartDataType))
            {
            // The current dictionary is handed over so that existing settings show in the dialog;
            // only an OK result adopts the dictionary it returns.
            dlg.ReadOnly = bReadOnly;
            dlg.ConfigurationValues = m_configurationValues;
            if (dlg.ShowDialog() != DialogResult.OK)
                return;
            m_configurationValues = dlg.ConfigurationValues;
            }
        }
		
		private bool IsFileShareEdition()
		{
			// False when there is no main assembly or it has no ProductAttribute; otherwise the
			// first attribute found decides.
			bool isFileShareUI = false;
			if (ApplicationData.MainAssembly != null)
			{
				Object[] attributes = ApplicationData.MainAssembly.GetCustomAttributes(typeof(ProductAttribute), true);
				if (attributes.Length > 0)
				{
					isFileShareUI = ((ProductAttribute)attributes[0]).Product == Brabefen.Licensing.Products.FSS;
				}
			}
			return isFileShareUI;
		}
	}
}
