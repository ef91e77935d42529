// Stand-in for DevExpress.XtraEditors (DevExpress WinForms editors): the editors hand on to the Windows Forms controls they derive from.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;

namespace DevExpress.XtraEditors
{
    public class AppearanceOptions
    {
        public bool UseBackColor { get; set; }
    }

    /// <summary>Colours of a control; BackColor reaches the owner when set.</summary>
    public class AppearanceObject
    {
        private readonly Control m_owner;

        public AppearanceObject(Control owner)
        {
            m_owner = owner;
            Options = new AppearanceOptions();
        }

        public AppearanceOptions Options { get; private set; }

        public Color BackColor
        {
            get { return m_owner.BackColor; }
            set { m_owner.BackColor = value; }
        }
    }

    /// <summary>The skin of a control: kept by name only.</summary>
    public class LookAndFeelObject
    {
        public string SkinName { get; set; }
        public bool UseDefaultLookAndFeel { get; set; } = true;
    }

    public class XtraForm : Form
    {
        public XtraForm()
        {
            Appearance = new AppearanceObject(this);
            LookAndFeel = new LookAndFeelObject();
        }

        public AppearanceObject Appearance { get; private set; }
        public LookAndFeelObject LookAndFeel { get; private set; }
    }

    public class XtraUserControl : UserControl
    {
    }

    public class LabelControl : Label
    {
        public LabelControl()
        {
            AutoSize = true;
        }
    }

    public class SimpleButton : Button
    {
    }

    public class GroupControl : GroupBox, ISupportInitialize
    {
        public void BeginInit() { }
        public void EndInit() { }
    }

    /// <summary>The settings of a check editor: its caption is the box's text; Radio style boxes of one group index exclude each other.</summary>
    public class RepositoryItemCheckEdit : ISupportInitialize
    {
        private readonly CheckEdit m_owner;

        internal RepositoryItemCheckEdit(CheckEdit owner)
        {
            m_owner = owner;
        }

        public bool AutoWidth
        {
            get { return m_owner.AutoSize; }
            set { m_owner.AutoSize = value; }
        }

        public string Caption
        {
            get { return m_owner.Text; }
            set { m_owner.Text = value; }
        }

        public CheckStyles CheckStyle { get; set; }
        public int RadioGroupIndex { get; set; } = -1;

        public void BeginInit() { }
        public void EndInit() { }
    }

    public class CheckEdit : CheckBox
    {
        public CheckEdit()
        {
            Properties = new RepositoryItemCheckEdit(this);
        }

        public RepositoryItemCheckEdit Properties { get; private set; }

        public object EditValue
        {
            get { return Checked; }
            set { Checked = value is bool && (bool)value; }
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            if (Checked && Properties.CheckStyle == CheckStyles.Radio && Parent != null)
                foreach (CheckEdit other in Parent.Controls.OfType<CheckEdit>())
                    if (other != this && other.Properties.CheckStyle == CheckStyles.Radio && other.Properties.RadioGroupIndex == Properties.RadioGroupIndex)
                        other.Checked = false;
            base.OnCheckedChanged(e);
        }

        protected override void OnClick(EventArgs e)
        {
            if (Properties.CheckStyle == CheckStyles.Radio && Checked)
                return;
            base.OnClick(e);
        }
    }

    /// <summary>The settings of a combo box editor: its items and whether text can be typed.</summary>
    public class RepositoryItemComboBox : ISupportInitialize
    {
        private readonly ComboBoxEdit m_owner;

        internal RepositoryItemComboBox(ComboBoxEdit owner)
        {
            m_owner = owner;
            Buttons = new EditorButtonCollection();
        }

        public ComboBox.ObjectCollection Items
        {
            get { return m_owner.Items; }
        }

        public EditorButtonCollection Buttons { get; private set; }

        public TextEditStyles TextEditStyle
        {
            get { return m_owner.DropDownStyle == ComboBoxStyle.DropDownList ? TextEditStyles.DisableTextEditor : TextEditStyles.Standard; }
            set { m_owner.DropDownStyle = value == TextEditStyles.DisableTextEditor ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown; }
        }

        public void BeginInit() { }
        public void EndInit() { }
    }

    public class ComboBoxEdit : ComboBox
    {
        public ComboBoxEdit()
        {
            Properties = new RepositoryItemComboBox(this);
        }

        public RepositoryItemComboBox Properties { get; private set; }
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public enum ButtonPredefines
    {
        Combo,
        Ellipsis,
        Glyph
    }

    public enum TextEditStyles
    {
        Standard,
        DisableTextEditor,
        HideTextEditor
    }

    public enum CheckStyles
    {
        Standard,
        Radio
    }

    public class EditorButton
    {
        public EditorButton(ButtonPredefines kind)
        {
            Kind = kind;
        }

        public ButtonPredefines Kind { get; set; }
    }

    public class EditorButtonCollection : System.Collections.ObjectModel.Collection<EditorButton>
    {
        public void AddRange(EditorButton[] buttons)
        {
            foreach (EditorButton button in buttons)
                Add(button);
        }
    }
}
