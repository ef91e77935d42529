using System.Windows.Forms;
using Brabefen.Explorer;

namespace Brabefen.UI.WinForms.Widgets
{
    /// <summary>Shows the address of the node last chosen, after a descriptor label.</summary>
    public class LocationBar : UserControl
    {
        public delegate void SelectedNodeChangedHandler(Node node);

        private readonly Label w_label = new Label { Dock = DockStyle.Left, AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        private readonly TextBox w_text = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
        private Node m_node;

        public event SelectedNodeChangedHandler SelectedNodeChanged;

        public LocationBar()
        {
            Controls.Add(w_text);
            Controls.Add(w_label);
        }

        public string Descriptor
        {
            get { return w_label.Text; }
            set { w_label.Text = value; }
        }

        public Node Node
        {
            get { return m_node; }
            set
            {
                if (m_node == value)
                    return;
                m_node = value;
                w_text.Text = value == null ? "" : value.DisplayUrl ?? value.Path;
                if (SelectedNodeChanged != null)
                    SelectedNodeChanged(value);
            }
        }
    }
}
