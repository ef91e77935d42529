using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Brabefen.Metabase;
using Brabefen.Metabase.Options;
using Brabefen.UI.WinForms;

namespace Brabefen.UI.Metabase.Actions
{
    /// <summary>Chooses the columns to merge, the workspace column that takes the merged values and the separator.</summary>
    public class MergeDuplicateColumnsDialog : Form
    {
        private readonly CheckedListBox w_listSources = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, DisplayMember = "DisplayName" };
        private readonly ComboBox w_comboTarget = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "DisplayName" };
        private readonly TextBox w_txtSeparator = new TextBox { Dock = DockStyle.Fill };
        private readonly Button w_btnOK = new Button { Text = "OK" };
        private readonly Button w_btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        private MergeDuplicateColumnsOptions m_options = new MergeDuplicateColumnsOptions();

        public MergeDuplicateColumnsDialog()
        {
            Text = "Merge Duplicate Columns";
            ClientSize = new System.Drawing.Size(420, 360);
            StartPosition = FormStartPosition.CenterParent;
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.Controls.Add(new Label { Text = "Merge columns", AutoSize = true }, 0, 0);
            table.Controls.Add(w_listSources, 1, 0);
            table.Controls.Add(new Label { Text = "Into column", AutoSize = true }, 0, 1);
            table.Controls.Add(w_comboTarget, 1, 1);
            table.Controls.Add(new Label { Text = "Separator", AutoSize = true }, 0, 2);
            table.Controls.Add(w_txtSeparator, 1, 2);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.Add(w_btnCancel);
            buttons.Controls.Add(w_btnOK);
            Controls.Add(table);
            Controls.Add(buttons);
            AcceptButton = w_btnOK;
            CancelButton = w_btnCancel;
            w_btnOK.Click += On_btnOK_Click;
        }

        public MergeDuplicateColumnsOptions Options
        {
            get { return m_options; }
            set
            {
                m_options = value ?? new MergeDuplicateColumnsOptions();
                w_txtSeparator.Text = m_options.Separator;
                SelectOptions();
            }
        }

        /// <summary>The columns that can be merged (the item's properties).</summary>
        public PropertyDescriptor[] SourceProperties
        {
            get { return w_listSources.Items.Cast<PropertyDescriptor>().ToArray(); }
            set
            {
                w_listSources.Items.Clear();
                w_listSources.Items.AddRange(value ?? new PropertyDescriptor[0]);
                SelectOptions();
            }
        }

        /// <summary>The workspace columns the merged values can go to.</summary>
        public RecordPropertyDescriptorList TargetRecordPropertiesList
        {
            get { return new RecordPropertyDescriptorList(w_comboTarget.Items.Cast<PropertyDescriptor>().ToArray()); }
            set
            {
                w_comboTarget.Items.Clear();
                if (value != null)
                    foreach (PropertyDescriptor property in value)
                        w_comboTarget.Items.Add(property);
                SelectOptions();
            }
        }

        private void SelectOptions()
        {
            for (int i = 0; i < w_listSources.Items.Count; i++)
                w_listSources.SetItemChecked(i, m_options.SourceProperties.Contains(((PropertyDescriptor)w_listSources.Items[i]).Name));
            w_comboTarget.SelectedItem = w_comboTarget.Items.Cast<PropertyDescriptor>().FirstOrDefault(p => p.Name == m_options.TargetProperty);
        }

        private void On_btnOK_Click(object sender, EventArgs e)
        {
            if (w_listSources.CheckedItems.Count < 2 || w_comboTarget.SelectedItem == null)
            {
                FlatXtraMessageBox.Show("Choose at least two columns to merge and the column to merge them into.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            m_options.SourceProperties = w_listSources.CheckedItems.Cast<PropertyDescriptor>().Select(p => p.Name).ToList();
            m_options.TargetProperty = ((PropertyDescriptor)w_comboTarget.SelectedItem).Name;
            m_options.Separator = w_txtSeparator.Text;
            DialogResult = DialogResult.OK;
        }
    }
}
