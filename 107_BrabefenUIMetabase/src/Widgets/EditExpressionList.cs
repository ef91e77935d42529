/*
 * Edits a list of filter expressions in a WinForms control. The user picks a condition, types
 * tokens and sets match case, and Add to List builds an Expression and shows it as a list item
 * whose Tag holds it. The Expressions setter loads items from a given list, while the getter
 * rebuilds a fresh list from the item Tags, so the displayed items are what counts. While the
 * tokens box has focus, the parent form's accept button becomes Add to List, so Enter adds tokens;
 * leaving the box restores the previous accept button.
 */
namespace Brabefen.UI.Metabase.Widgets
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using Brabefen.Metabase.Data;
    using Brabefen.UI.WinForms;

    public class EditExpressionList : UserControl
    {
        /// <summary>
        /// The parent form's accept button as it was when the tokens box gained focus, put back
        /// when focus leaves.
        /// </summary>
        private IButtonControl m_btnAcceptButton;
        /// <summary>
        /// Read only by LoadExpressionList; the Expressions getter ignores it and reads the list
        /// view instead.
        /// </summary>
        private ExpressionList m_expressionList;
        /// <summary>
        /// Set by adding or removing items and never reset here; loading through the setter leaves
        /// it unchanged.
        /// </summary>
        private bool m_dirty;
        private Button w_btnRemove;
        private ListView w_listViewFilters;
        private CheckBox w_checkCaseSensitive;
        private ComboBox w_comboCondition;
        private TextBox w_txtFilters;
        private Button w_btnAddToList;
        private Label w_lblTokens;
        private Label w_lblCondition;
        private ColumnHeader w_columnFilter;
        private GroupBox w_gbNewExpression;
        private GroupBox w_gbCurrentExpressions;
        private Container components;

        public EditExpressionList()
        {
             InitializeComponent();

             // Binds Name/Value pairs, matching the DisplayMember and ValueMember set in
             // InitializeComponent, so SelectedValue can be cast to ExpressionCondition in
             // AddTokens.
             w_comboCondition.DataSource = EnumDescriptions.GetComboBoxValues(typeof(ExpressionCondition));
        }

        ///
         /// Clean up any resources being used.
        /// 
        protected override void Dispose(bool disposing)
        {        
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// 
         /// Required method for Designer support - do not modify
         /// the contents of this method with the code editor.
        /// 
        private void InitializeComponent()
        {
            w_btnRemove = new Button();
            w_listViewFilters = new ListView();
            w_columnFilter = new ColumnHeader();
            w_comboCondition = new ComboBox();
            w_txtFilters = new TextBox();
            w_btnAddToList = new Button();
            w_lblTokens = new Label();
            w_lblCondition = new Label();
            w_checkCaseSensitive = new CheckBox();
            w_gbNewExpression = new GroupBox();
            w_gbCurrentExpressions = new GroupBox();
            w_gbNewExpression.SuspendLayout();
            w_gbCurrentExpressions.SuspendLayout();
            SuspendLayout();

            w_btnRemove.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
            w_btnRemove.Location = new Point(402, 19);
            w_btnRemove.Name = "w_btnRemove";
            w_btnRemove.Size = new Size(80, 24);
            w_btnRemove.TabIndex = 5;
            w_btnRemove.Text = "&Remove";
            w_btnRemove.Click += On_btnRemove_Click;

            
            w_listViewFilters.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right));
            w_listViewFilters.Columns.AddRange(new ColumnHeader[] { w_columnFilter });
            w_listViewFilters.FullRowSelect = true;
            w_listViewFilters.HeaderStyle = ColumnHeaderStyle.None;
            w_listViewFilters.HideSelection = false;
            w_listViewFilters.Location = new Point(6, 19);
            w_listViewFilters.Name = "w_listViewFilters";
            w_listViewFilters.Size = new Size(390, 110);
            w_listViewFilters.TabIndex = 4;
            w_listViewFilters.UseCompatibleStateImageBehavior = false;
            w_listViewFilters.View = System.Windows.Forms.View.Details;
            w_columnFilter.Width = 300;

            w_comboCondition.DisplayMember = "Name";
            w_comboCondition.DropDownStyle = ComboBoxStyle.DropDownList;
            w_comboCondition.Location = new Point(6, 32);
            w_comboCondition.Name = "w_comboCondition";
            w_comboCondition.Size = new Size(112, 21);
            w_comboCondition.TabIndex = 0;
            w_comboCondition.ValueMember = "Value";
           
            w_txtFilters.Anchor = ((AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));
            w_txtFilters.Location = new Point(124, 32);
            w_txtFilters.Name = "w_txtFilters";
            w_txtFilters.ScrollBars = ScrollBars.Vertical;
            w_txtFilters.Size = new Size(184, 20);
            w_txtFilters.TabIndex = 1;
            w_txtFilters.Leave += On_txtFilters_Leave;
            w_txtFilters.Enter += On_txtFilters_Enter;

            w_btnAddToList.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
            w_btnAddToList.Location = new Point(402, 29);
            w_btnAddToList.Name = "w_btnAddToList";
            w_btnAddToList.Size = new Size(80, 24);
            w_btnAddToList.TabIndex = 3;
            w_btnAddToList.Text = "&Add to List";
            w_btnAddToList.Click += On_btnAddToList_Click;
         
            w_lblTokens.AutoSize = true;
            w_lblTokens.Location = new Point(121, 15);
            w_lblTokens.Name = "w_lblTokens";
            w_lblTokens.Size = new Size(174, 13);
            w_lblTokens.TabIndex = 50;
            w_lblTokens.Text = "Tokens (space or comma delimited)";
           
            w_lblCondition.AutoSize = true;
            w_lblCondition.Location = new Point(6, 15);
            w_lblCondition.Name = "w_lblCondition";
            w_lblCondition.Size = new Size(51, 13);
            w_lblCondition.TabIndex = 49;
            w_lblCondition.Text = "Condition";
           
            w_checkCaseSensitive.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
            w_checkCaseSensitive.AutoSize = true;
            w_checkCaseSensitive.Location = new Point(314, 34);
            w_checkCaseSensitive.Name = "w_checkCaseSensitive";
            w_checkCaseSensitive.Size = new Size(82, 17);
            w_checkCaseSensitive.TabIndex = 2;
            w_checkCaseSensitive.Text = "Match case";
            w_gbNewExpression.Anchor = ((AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));
            w_gbNewExpression.Controls.Add(w_lblCondition);
            w_gbNewExpression.Controls.Add(w_checkCaseSensitive);
            w_gbNewExpression.Controls.Add(w_lblTokens);
            w_gbNewExpression.Controls.Add(w_btnAddToList);
            w_gbNewExpression.Controls.Add(w_comboCondition);
            w_gbNewExpression.Controls.Add(w_txtFilters);
            w_gbNewExpression.Location = new Point(0, 0);
            w_gbNewExpression.Name = "w_gbNewExpression";
            w_gbNewExpression.Size = new Size(488, 59);
            w_gbNewExpression.TabIndex = 0;
            w_gbNewExpression.TabStop = false;
            w_gbNewExpression.Text = "New Expression Criteria";

            w_gbCurrentExpressions.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right));
            w_gbCurrentExpressions.Controls.Add(w_listViewFilters);
            w_gbCurrentExpressions.Controls.Add(w_btnRemove);
            w_gbCurrentExpressions.Location = new Point(0, 65);
            w_gbCurrentExpressions.Name = "w_gbCurrentExpressions";
            w_gbCurrentExpressions.Size = new Size(488, 135);
            w_gbCurrentExpressions.TabIndex = 4;
            w_gbCurrentExpressions.TabStop = false;
            w_gbCurrentExpressions.Text = "Current Expressions";

            Controls.Add(w_gbCurrentExpressions);
            Controls.Add(w_gbNewExpression);
            Margin = new Padding(0);
            Name = "EditExpressionList";
            Size = new Size(488, 200);
            w_gbNewExpression.ResumeLayout(false);
            w_gbNewExpression.PerformLayout();
            w_gbCurrentExpressions.ResumeLayout(false);
            ResumeLayout(false);

        }

        public bool IsDirty
        {
            get { return m_dirty; }
        }

        public bool IsLeftHanging
        {
            get
            {
                // True when tokens are typed but not yet added, so a caller can warn before
                // closing.
                return (w_txtFilters.Text.Length != 0);
            }
        }

        public ExpressionList Expressions
        {
            get
            {
               
                // Each call returns a new list, so edits to it do not reach the control.
                ExpressionList list = new ExpressionList();
                Expression expr;
                foreach (ListViewItem item in w_listViewFilters.Items)
                {
                    expr = (Expression)item.Tag;
                    // Items without an Expression in their Tag are skipped.
                    if (expr != null)
                    {
                        list.Append(expr);
                    }
                }

                return list;
            }
            set
            {
               
                m_expressionList = value;
                // Replaces every shown item with the new list's contents.
                LoadExpressionList();
            }
        }

        private void On_btnAddToList_Click(object sender, EventArgs e)
        {
            AddTokens();
        }

        private void On_btnRemove_Click(object sender, EventArgs e)
        {
            try
            {
                if (w_listViewFilters.SelectedIndices.Count > 0)
                {
                    // The first selected index is taken before removal and used to pick what to
                    // select next.
                    int index = w_listViewFilters.SelectedIndices[0];
                    foreach (ListViewItem item in w_listViewFilters.SelectedItems)
                    {
                        item.Remove();
                    }

                    // Removing index 3 selects index 2; removing index 0 selects the item that
                    // moved into index 0.
                    int newIndex = index - 1 >= 0 ? (index - 1) : 0;
                    
                    // Skips selection when no items remain, such as after removing the last one.
                    if (newIndex <= w_listViewFilters.Items.Count - 1)
                    {
                        w_listViewFilters.Items[newIndex].Selected = true;
                    }

                    m_dirty = true;
                }
            }
            catch (Exception) { }
        }

        private void On_txtFilters_Enter(object sender, EventArgs e)
        {
            try
            {
                // Saves the current accept button before replacing it, so the Leave handler can
                // restore it.
                m_btnAcceptButton = ParentForm.AcceptButton;
                ParentForm.AcceptButton = w_btnAddToList;
               
            }
            catch(Exception) { }
    
        }

        private void On_txtFilters_Leave(object sender, EventArgs e)
        {
            try
            {

                ParentForm.AcceptButton = m_btnAcceptButton;
            }
            catch(Exception) { }
        }

        #region Helper Methods

        private void LoadExpressionList()
        {
            // Clears first so a reload replaces the old items, and a null list leaves the view
            // empty.
            w_listViewFilters.Items.Clear();
            if (m_expressionList == null)
            {
                return;
            }
          
            try
            {
                for (int i = 0; i < m_expressionList.Count; i++)
                {
                    Expression expression = m_expressionList[i];
                    ListViewItem item = new ListViewItem();
                    item.Tag = expression;
                    item.Text = expression.DisplayName;
                    w_listViewFilters.Items.Add(item);
                }
            }
            catch (Exception) { }
        }

        public void SelectAll()
        {
            foreach (ListViewItem item in w_listViewFilters.Items)
            {
                item.Selected = true;
            }
        }

        public void SelectNone()
        {
            foreach (ListViewItem item in w_listViewFilters.Items)
            {
                item.Selected = false;
            }
        }

        #endregion

        #region Public Methods

        public void AddTokens()
        {
            
            // Only empty text is refused; whitespace-only tokens pass on to the Expression.
            if (w_txtFilters.Text == null || w_txtFilters.Text.Length == 0)
            {
                FlatXtraMessageBox.Show("Tokens cannot be blank", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                w_txtFilters.Focus();
                return;
            }
            try
            {
                Expression expression = new Expression();

                expression.Tokens = w_txtFilters.Text;
               
                expression.Condition = (ExpressionCondition)w_comboCondition.SelectedValue;
               
                expression.MatchCase = w_checkCaseSensitive.Checked;


                ListViewItem item = new ListViewItem();
                item.Tag = expression;
                item.Text = expression.DisplayName;
                w_listViewFilters.Items.Add(item);
                // Clearing the box makes IsLeftHanging false once the tokens are in the list.
                w_txtFilters.Clear();
                m_dirty = true;

            }
            catch (Exception) { }
        }

        #endregion
    }
}
