using System;
using System.Drawing;
using System.Linq;
using System.Resources;
using System.Windows.Forms;

namespace TooltipsTest
{
    /// <summary>A small help icon beside a control that shows a help text from the Tooltips resources of the owner's assembly.</summary>
    public class HelpTipButton : PictureBox
    {
        private readonly ToolTip m_toolTip = new ToolTip();
        private string m_text;

        public Control AnchoringControl { get; set; }
        public Control CommonParentControl { get; set; }
        public Point? RealOffset { get; set; }
        public Point? RelativeOffset { get; set; }

        /// <summary>Takes the help text stored under the key (without dots) in the owner assembly's Properties.Tooltips resources.</summary>
        public void SetResourceString(string sKey, Type owner)
        {
            string resource = owner.Assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".Properties.Tooltips.resources"));
            if (resource == null)
                return;
            ResourceManager resources = new ResourceManager(resource.Substring(0, resource.Length - ".resources".Length), owner.Assembly);
            m_text = resources.GetString(sKey.Replace(".", ""));
            m_toolTip.SetToolTip(this, m_text);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (!string.IsNullOrEmpty(m_text))
                m_toolTip.Show(m_text, this, Width, Height);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_toolTip.Dispose();
            base.Dispose(disposing);
        }
    }
}
