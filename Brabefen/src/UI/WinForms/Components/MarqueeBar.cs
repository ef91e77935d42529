using System.Windows.Forms;

namespace Brabefen.UI.WinForms.Components
{
    /// <summary>A moving progress bar shown while something loads.</summary>
    public class MarqueeBar : ProgressBar
    {
        public MarqueeBar()
        {
            Style = ProgressBarStyle.Marquee;
            MarqueeAnimationSpeed = 30;
        }
    }
}
