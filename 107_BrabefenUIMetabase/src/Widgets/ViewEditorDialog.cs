/*
 * Edits the View held by the dialog. Setting View copies its name and grid-line flag into the top
 * controls and fills a checkable list with one row per ViewProperty, with each row's Tag holding
 * that property. Checking a row writes IsDisplayed straight onto the property. Moving rows
 * reorders View.ViewProperties itself and then rebuilds the list, so column visibility and order
 * change on the View as the user acts. The OK handler validates the input and only then copies
 * back the name and grid-line flag; a failed check sets DialogResult to None so the form stays
 * open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Brabefen.Metabase.Data;
using Brabefen.UI.Metabase.Data;
using Brabefen.UI.WinForms;

namespace Brabefen.UI.Metabase.Widgets
{
	public class ViewEditorDialog : Form
	{
		/// <summary>
		/// The view being edited, set through the View property; UpdateList does nothing while it
		/// is null.
		/// </summary>
		private Brabefen.Metabase.Data.View m_view;
		private System.Windows.Forms.Panel w_panelBottom;
		private System.Windows.Forms.Panel w_panelOkCancel;
		private System.Windows.Forms.Button w_btnOk;
		private System.Windows.Forms.Button w_btnCancel;
		private System.Windows.Forms.Panel w_panelTop;
		private System.Windows.Forms.Label w_lblViewName;
		private System.Windows.Forms.TextBox w_txtViewName;
		private System.Windows.Forms.CheckBox w_checkBoxShowGridLines;
		private System.Windows.Forms.Panel w_panelColumns;
		private System.Windows.Forms.Panel w_panelColumnLabel;
		private System.Windows.Forms.GroupBox w_groupBox2;
		private System.Windows.Forms.Label w_label3;
		private System.Windows.Forms.Panel w_panelButtons;
		private System.Windows.Forms.Button w_btnMoveDown;
		private System.Windows.Forms.Button w_btnMoveUp;
		private System.Windows.Forms.ListView w_listView;
		private System.Windows.Forms.ColumnHeader w_columnHeader1;
		private System.Windows.Forms.ColumnHeader w_columnHeader2;
		private System.Windows.Forms.ColumnHeader w_columnHeader3;
		private System.Windows.Forms.ColumnHeader w_columnHeader4;
		private System.Windows.Forms.ColumnHeader w_columnHeader5;
		private System.Windows.Forms.Button w_btnUncheckSel;
		private System.Windows.Forms.Button w_btnCheckSel;
		private System.ComponentModel.Container components;

		public ViewEditorDialog()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ViewEditorDialog));
            this.w_panelBottom = new System.Windows.Forms.Panel();
            this.w_panelOkCancel = new System.Windows.Forms.Panel();
            this.w_btnOk = new System.Windows.Forms.Button();
            this.w_btnCancel = new System.Windows.Forms.Button();
            this.w_panelTop = new System.Windows.Forms.Panel();
            this.w_lblViewName = new System.Windows.Forms.Label();
            this.w_txtViewName = new System.Windows.Forms.TextBox();
            this.w_checkBoxShowGridLines = new System.Windows.Forms.CheckBox();
            this.w_panelColumns = new System.Windows.Forms.Panel();
            this.w_listView = new System.Windows.Forms.ListView();
            this.w_columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.w_columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.w_columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.w_columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.w_columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.w_panelButtons = new System.Windows.Forms.Panel();
            this.w_btnUncheckSel = new System.Windows.Forms.Button();
            this.w_btnCheckSel = new System.Windows.Forms.Button();
            this.w_btnMoveDown = new System.Windows.Forms.Button();
            this.w_btnMoveUp = new System.Windows.Forms.Button();
            this.w_panelColumnLabel = new System.Windows.Forms.Panel();
            this.w_groupBox2 = new System.Windows.Forms.GroupBox();
            this.w_label3 = new System.Windows.Forms.Label();
            this.w_panelBottom.SuspendLayout();
            this.w_panelOkCancel.SuspendLayout();
            this.w_panelTop.SuspendLayout();
            this.w_panelColumns.SuspendLayout();
            this.w_panelButtons.SuspendLayout();
            this.w_panelColumnLabel.SuspendLayout();
            this.SuspendLayout();
            // 
            // w_panelBottom
            // 
            this.w_panelBottom.Controls.Add(this.w_panelOkCancel);
            resources.ApplyResources(this.w_panelBottom, "w_panelBottom");
            this.w_panelBottom.Name = "w_panelBottom";
            // 
            // w_panelOkCancel
            // 
            this.w_panelOkCancel.Controls.Add(this.w_btnOk);
            this.w_panelOkCancel.Controls.Add(this.w_btnCancel);
            resources.ApplyResources(this.w_panelOkCancel, "w_panelOkCancel");
            this.w_panelOkCancel.Name = "w_panelOkCancel";
            // 
            // w_btnOk
            // 
            this.w_btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            resources.ApplyResources(this.w_btnOk, "w_btnOk");
            this.w_btnOk.Name = "w_btnOk";
            this.w_btnOk.Click += new System.EventHandler(this.On_btnOk_Click);
            // 
            // w_btnCancel
            // 
            this.w_btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.w_btnCancel, "w_btnCancel");
            this.w_btnCancel.Name = "w_btnCancel";
            // 
            // w_panelTop
            // 
            this.w_panelTop.Controls.Add(this.w_lblViewName);
            this.w_panelTop.Controls.Add(this.w_txtViewName);
            this.w_panelTop.Controls.Add(this.w_checkBoxShowGridLines);
            resources.ApplyResources(this.w_panelTop, "w_panelTop");
            this.w_panelTop.Name = "w_panelTop";
            // 
            // w_lblViewName
            // 
            resources.ApplyResources(this.w_lblViewName, "w_lblViewName");
            this.w_lblViewName.Name = "w_lblViewName";
            // 
            // w_txtViewName
            // 
            resources.ApplyResources(this.w_txtViewName, "w_txtViewName");
            this.w_txtViewName.Name = "w_txtViewName";
            // 
            // w_checkBoxShowGridLines
            // 
            resources.ApplyResources(this.w_checkBoxShowGridLines, "w_checkBoxShowGridLines");
            this.w_checkBoxShowGridLines.Name = "w_checkBoxShowGridLines";
            // 
            // w_panelColumns
            // 
            this.w_panelColumns.Controls.Add(this.w_listView);
            this.w_panelColumns.Controls.Add(this.w_panelButtons);
            this.w_panelColumns.Controls.Add(this.w_panelColumnLabel);
            resources.ApplyResources(this.w_panelColumns, "w_panelColumns");
            this.w_panelColumns.Name = "w_panelColumns";
            // 
            // w_listView
            // 
            this.w_listView.AllowColumnReorder = true;
            this.w_listView.CheckBoxes = true;
            this.w_listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.w_columnHeader1,
            this.w_columnHeader2,
            this.w_columnHeader3,
            this.w_columnHeader4,
            this.w_columnHeader5});
            resources.ApplyResources(this.w_listView, "w_listView");
            this.w_listView.FullRowSelect = true;
            this.w_listView.HideSelection = false;
            this.w_listView.Name = "w_listView";
            this.w_listView.UseCompatibleStateImageBehavior = false;
            this.w_listView.View = System.Windows.Forms.View.Details;
            this.w_listView.SelectedIndexChanged += new System.EventHandler(this.On_listView_SelectedIndexChanged);
            this.w_listView.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.On_listView_ItemCheck);
            this.w_listView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.On_ColumnHeaderClicked);
            // 
            // w_columnHeader1
            // 
            resources.ApplyResources(this.w_columnHeader1, "w_columnHeader1");
            // 
            // w_columnHeader2
            // 
            resources.ApplyResources(this.w_columnHeader2, "w_columnHeader2");
            // 
            // w_columnHeader3
            // 
            resources.ApplyResources(this.w_columnHeader3, "w_columnHeader3");
            // 
            // w_columnHeader4
            // 
            resources.ApplyResources(this.w_columnHeader4, "w_columnHeader4");
            // 
            // w_columnHeader5
            // 
            resources.ApplyResources(this.w_columnHeader5, "w_columnHeader5");
            // 
            // w_panelButtons
            // 
            this.w_panelButtons.Controls.Add(this.w_btnUncheckSel);
            this.w_panelButtons.Controls.Add(this.w_btnCheckSel);
            this.w_panelButtons.Controls.Add(this.w_btnMoveDown);
            this.w_panelButtons.Controls.Add(this.w_btnMoveUp);
            resources.ApplyResources(this.w_panelButtons, "w_panelButtons");
            this.w_panelButtons.Name = "w_panelButtons";
            // 
            // w_btnUncheckSel
            // 
            resources.ApplyResources(this.w_btnUncheckSel, "w_btnUncheckSel");
            this.w_btnUncheckSel.Name = "w_btnUncheckSel";
            this.w_btnUncheckSel.Click += new System.EventHandler(this.On_btnUncheckSel_Click);
            // 
            // w_btnCheckSel
            // 
            resources.ApplyResources(this.w_btnCheckSel, "w_btnCheckSel");
            this.w_btnCheckSel.Name = "w_btnCheckSel";
            this.w_btnCheckSel.Click += new System.EventHandler(this.On_btnCheckSel_Click);
            // 
            // w_btnMoveDown
            // 
            resources.ApplyResources(this.w_btnMoveDown, "w_btnMoveDown");
            this.w_btnMoveDown.Name = "w_btnMoveDown";
            this.w_btnMoveDown.Click += new System.EventHandler(this.On_btnMoveDown_Click);
            // 
            // w_btnMoveUp
            // 
            resources.ApplyResources(this.w_btnMoveUp, "w_btnMoveUp");
            this.w_btnMoveUp.Name = "w_btnMoveUp";
            this.w_btnMoveUp.Click += new System.EventHandler(this.On_btnMoveUp_Click);
            // 
            // w_panelColumnLabel
            // 
            this.w_panelColumnLabel.Controls.Add(this.w_groupBox2);
            this.w_panelColumnLabel.Controls.Add(this.w_label3);
            resources.ApplyResources(this.w_panelColumnLabel, "w_panelColumnLabel");
            this.w_panelColumnLabel.Name = "w_panelColumnLabel";
            // 
            // w_groupBox2
            // 
            resources.ApplyResources(this.w_groupBox2, "w_groupBox2");
            this.w_groupBox2.Name = "w_groupBox2";
            this.w_groupBox2.TabStop = false;
            // 
            // w_label3
            // 
            resources.ApplyResources(this.w_label3, "w_label3");
            this.w_label3.Name = "w_label3";
            // 
            // ViewEditorDialog
            // 
            this.AcceptButton = this.w_btnOk;
            resources.ApplyResources(this, "$this");
            this.CancelButton = this.w_btnCancel;
            this.Controls.Add(this.w_panelColumns);
            this.Controls.Add(this.w_panelTop);
            this.Controls.Add(this.w_panelBottom);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Name = "ViewEditorDialog";
            this.ShowInTaskbar = false;
            this.w_panelBottom.ResumeLayout(false);
            this.w_panelOkCancel.ResumeLayout(false);
            this.w_panelTop.ResumeLayout(false);
            this.w_panelTop.PerformLayout();
            this.w_panelColumns.ResumeLayout(false);
            this.w_panelButtons.ResumeLayout(false);
            this.w_panelColumnLabel.ResumeLayout(false);
            this.ResumeLayout(false);
		}
		#endregion
		#region Public properties

		/// <summary>
		/// Gets or sets the 'View' that the ViewEditorDialog is currently working with.
		/// </summary>
		public Brabefen.Metabase.Data.View View
		{
			get { return m_view; }
			set
			{
				m_view = value;
				// A null view leaves the name box, checkbox and list as they were, because
				// UpdateList also returns at once on null.
				if (m_view != null)
				{
					this.w_txtViewName.Text = View.Name;
					this.w_checkBoxShowGridLines.Checked = View.ShowGridLines;  
				}
				this.UpdateList();
			}
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Updates the list of view properties in the list view
		/// </summary>
		public void UpdateList()
		{
			if (View == null) return;
			// Clearing before refilling means a call made after a reorder gives exactly one row
			// per ViewProperty, in the collection's current order.
			this.w_listView.ListViewItemSorter = null;
			this.w_listView.Items.Clear();

			foreach (ViewProperty iViewProperty in View.ViewProperties)
			{
				ListViewItem item = new ListViewItem();
				// Row cells are filled in order: name, display name, category, type name, column
				// width, one for each of the five headers.
				item.Text = iViewProperty.PropertyDescriptor.Name;
				item.SubItems.Add(iViewProperty.PropertyDescriptor.DisplayName);
				item.SubItems.Add(iViewProperty.PropertyDescriptor.Category);
				item.SubItems.Add(iViewProperty.PropertyDescriptor.PropertyType.ToString());
				item.SubItems.Add(iViewProperty.ColumnWidth.ToString());
				// The Tag lets the check and move handlers map a row back to its ViewProperty
				// object without a lookup.
				item.Tag = iViewProperty;
				item.Checked = iViewProperty.IsDisplayed;
				this.w_listView.Items.Add(item);

			}
			// The rebuilt list has no selection, so the buttons are set again from that state.
			UpdateButtons();
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Enables the buttons from the first and last selected indexes, which SelectedItems gives
		/// in ascending order. With 5 rows and rows 0 and 2 selected, top 0 disables Move Up, and
		/// bottom 2 &lt; 4 enables Move Down.
		/// </summary>
		private void UpdateButtons()
		{
			int selectionCount = this.w_listView.SelectedItems.Count;
			// The 0 fallbacks are never used for a decision, because anyItemsSelected guards both
			// move flags.
			int topIndex = selectionCount > 0 ? this.w_listView.SelectedItems[0].Index : 0;
			int bottomIndex = selectionCount > 0 ? this.w_listView.SelectedItems[(selectionCount - 1)].Index : 0;

			bool anyItemsSelected = (selectionCount > 0);
			bool canMoveUp    =  anyItemsSelected && topIndex > 0;
			bool canMoveDown  =  anyItemsSelected && bottomIndex < (this.w_listView.Items.Count - 1);
			
			this.w_btnMoveUp.Enabled = canMoveUp;
			this.w_btnMoveDown.Enabled = canMoveDown;
			this.w_btnCheckSel.Enabled = selectionCount > 0; 
			this.w_btnUncheckSel.Enabled = selectionCount > 0;
		}

		private void On_btnMoveUp_Click(object sender, System.EventArgs e)
		{
			MoveSelectedItems(Direction.up );
			// Focus goes back to the button after the list has been rebuilt and the moved rows
			// reselected.
			w_btnMoveUp.Focus();
		}

		private void On_btnMoveDown_Click(object sender, System.EventArgs e)
		{
			MoveSelectedItems(Direction.down);
			w_btnMoveDown.Focus();
		}

		private void On_listView_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			UpdateButtons();
		}

		/// <summary>
		/// ItemCheck fires before the checkbox changes, so e.NewValue rather than item.Checked
		/// holds the state being set. It also fires when the check and uncheck handlers set
		/// item.Checked, which writes the same value a second time.
		/// </summary>
		private void On_listView_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			ViewProperty iViewProperty = (ViewProperty)this.w_listView.Items[e.Index].Tag;
			iViewProperty.IsDisplayed = (e.NewValue == CheckState.Checked);
		}

		/// <summary>
		/// Marks every row and its property as displayed, whatever the selection.
		/// </summary>
		private void On_btnCheckAll_Click(object sender, EventArgs e)
		{
			foreach (ListViewItem item in this.w_listView.Items)
			{
				ViewProperty iViewProperty = (ViewProperty)item.Tag;
				iViewProperty.IsDisplayed = true;
				item.Checked = true;
			}
		}

		private void On_btnCheckNone_Click(object sender, EventArgs e)
		{
			foreach (ListViewItem item in this.w_listView.Items)
			{
				ViewProperty iViewProperty = (ViewProperty)item.Tag;
				iViewProperty.IsDisplayed = false;
				item.Checked = false;
			}
		}

		/// <summary>
		/// Acts only on selected rows and sets IsDisplayed directly. Setting Checked then raises
		/// ItemCheck, which writes the same value again.
		/// </summary>
		private void On_btnCheckSel_Click(object sender, EventArgs e)
		{
			foreach (ListViewItem item in this.w_listView.SelectedItems)
			{
				ViewProperty iViewProperty = (ViewProperty)item.Tag;
                iViewProperty.IsDisplayed = true;
				item.Checked = true;
			}
		}

		private void On_btnUncheckSel_Click(object sender, EventArgs e)
		{
			foreach (ListViewItem item in this.w_listView.SelectedItems)
			{
				ViewProperty iViewProperty = (ViewProperty)item.Tag;
				iViewProperty.IsDisplayed = false;
				item.Checked = false;
			}
		}

		/// <summary>
		/// w_btnOk carries DialogResult.OK, so the form closes after this handler unless a check
		/// resets DialogResult to None. The checks run in order: blank name, duplicate name, no
		/// displayed column. The name and grid flag are written only when all three pass.
		/// </summary>
		private void On_btnOk_Click(object sender, EventArgs e)
		{
			//check that view name is not blank or a duplicate
			if (w_txtViewName.Text == null || String.IsNullOrEmpty(w_txtViewName.Text.Trim()) )
			{
				FlatXtraMessageBox.Show("View name cannot be blank", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				w_txtViewName.Focus();
				this.DialogResult = DialogResult.None;
				return;
			}

			// The lookup uses the untrimmed text. If it returns this same view, for example when
			// the name is unchanged, the reference test keeps it from counting as a duplicate.
			Brabefen.Metabase.Data.View existingView = View.ParentList.Find(w_txtViewName.Text);
			if (existingView != null && ! object.ReferenceEquals(existingView, View) )
			{
				FlatXtraMessageBox.Show(
                    "View name is a duplicate. Please enter a different name.",
                    "Warning",
					MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
				w_txtViewName.Focus();
				DialogResult = DialogResult.None;
				return;
			}

			// This reads the View's properties, which the check handlers have already updated, not
			// the list's checkboxes.
			if (View.ViewProperties.DisplayCount == 0)
			{
                FlatXtraMessageBox.Show(
                    "Please select at least one column to display.",
                    "Warning",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
				DialogResult = DialogResult.None;
				return;
			}
			// The name is stored as typed, not trimmed: "  A " passes the blank check and is saved
			// with its spaces.
			View.Name = w_txtViewName.Text;
			View.ShowGridLines = w_checkBoxShowGridLines.Checked;
		}

		private void On_ColumnHeaderClicked(object sender, ColumnClickEventArgs e)
		{
			// Make sure the ListViewItemSorter is a ColumnSorter, then sort
			// the ListView by the clicked column.
			if (this.w_listView.ListViewItemSorter == null || !(this.w_listView.ListViewItemSorter is ColumnSorter))
				this.w_listView.ListViewItemSorter = new ColumnSorter();

			((ColumnSorter)this.w_listView.ListViewItemSorter).CurrentColumn = e.Column;
			// Sorting reorders only the list rows, not View.ViewProperties; the next UpdateList,
			// for example after a move, restores the collection's order.
			this.w_listView.BeginUpdate();
			this.w_listView.Sort();
			this.w_listView.EndUpdate();
		}
		#endregion

		#region Private methods

		private enum Direction {up,down};

		/// <summary>
		/// Removes the selected properties from the collection and reinserts them as one block
		/// beside the first selected index. Rows A B C D E with B and C moving down: top=1, removal
		/// leaves A D E, inserts at 2 and 3 give A D B C E. A split selection is joined: B and D
		/// moving down gives A C B D E. Any exception is swallowed, leaving the list as it stood.
		/// </summary>
		private void MoveSelectedItems(Direction iDirection)
		{
			try
			{
				if (w_listView.SelectedItems.Count == 0) return;
				// A column sort leaves rows out of collection order, so the list is rebuilt in
				// collection order and the same properties are selected again.
				if (w_listView.ListViewItemSorter != null)
				{
					List<ViewProperty> selectedProps = new List<ViewProperty>();
					foreach (ListViewItem item in w_listView.SelectedItems)
					{
						selectedProps.Add((ViewProperty)item.Tag);
					}
					UpdateList();
					foreach (ListViewItem item in w_listView.Items)
					{
						item.Selected = selectedProps.Contains((ViewProperty)item.Tag);
					}
				}
				//Store the indexes of the first and last selected items
				int topSelectedIndex = w_listView.SelectedItems[0].Index;
				int bottomSelectedIndex = w_listView.SelectedItems[(w_listView.SelectedItems.Count - 1)].Index;

				// Moves at the edges do nothing; UpdateButtons disables these cases too, but the
				// guard covers direct calls.
				if (iDirection == Direction.up && topSelectedIndex <= 0)
				{
					return;
				}

				if (iDirection == Direction.down && bottomSelectedIndex >= (w_listView.Items.Count - 1))
				{
					return;
				}

				//first remove the items from the view_coll
				System.Collections.ArrayList viewPropArr = new System.Collections.ArrayList();
				// Properties are collected in ascending row order, so the block keeps its relative
				// order when reinserted.
				foreach (ListViewItem item in w_listView.SelectedItems)
				{
					ViewProperty iViewProperty = (ViewProperty)item.Tag;
					viewPropArr.Add(iViewProperty);
				}

				// All removals happen before any insert, so the insert index refers to the
				// shortened collection.
				foreach (ViewProperty iViewProperty in viewPropArr)
				{
					View.ViewProperties.Remove(iViewProperty);
				}

				//Set the start index
				int initialInsertIndex = (iDirection == Direction.down) ? topSelectedIndex +1 : topSelectedIndex-1;

				//Insert the selected items in a new location
				if (iDirection == Direction.down)
				{
					// Moving down inserts at consecutive positions from top+1. With C and D moving
					// up in A B C D E, top=2, removal leaves A B E, and the reverse inserts at 1
					// give A C D B E.
					for (int i=0; i < viewPropArr.Count; i++)
					{
						View.ViewProperties.Insert(initialInsertIndex + i, (ViewProperty)viewPropArr[i] );
					}
				}
				else
				{
					// Moving up inserts each item at the same index in reverse order, so the first
					// selected item ends at top-1.
					for (int i=viewPropArr.Count - 1; i >= 0; i--)
					{
						View.ViewProperties.Insert(initialInsertIndex, (ViewProperty)viewPropArr[i] );
					}
				}

				//Then rebuild the view_coll list
				UpdateList();

				//Then Reselect the moved items
				for (int z=0; z < viewPropArr.Count; z++)
				{
					// The moved block starts at initialInsertIndex, so consecutive rows from there
					// are reselected; the bounds check guards the end of the list.
					int lstViewIndex = initialInsertIndex + z;
					if ( lstViewIndex < w_listView.Items.Count )
					{
						w_listView.Items[lstViewIndex].Selected = true;
					}
				}
				//scroll to the moved items
				if( w_listView.SelectedIndices != null && w_listView.SelectedIndices.Count > 0 )
				{
					if( iDirection == Direction.down )
					{
						w_listView.EnsureVisible( w_listView.SelectedIndices[0] );
					}
					else
					{
						w_listView.EnsureVisible( w_listView.SelectedIndices[ w_listView.SelectedIndices.Count-1 ] );
					}
				}
			}
			catch (Exception){}
		}

		#endregion
		
	}
}
