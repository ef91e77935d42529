/*
 * Code-behind for a window with one progress bar. SetPercent writes the value straight to the bar,
 * whose default range is 0 to 100.
 */
using System.Windows;

namespace Brabefen.ShareDorveTro.BootStrapper
{
    /// <summary>
    /// Interaction logic for ProgressForm.xaml
    /// </summary>
    public partial class ProgressForm : Window
    {
        public ProgressForm()
        {
            InitializeComponent();
        }

        public void SetPercent(int percent)
        {
            progressBar.Value = percent;
        }
    }
}
