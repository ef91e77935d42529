/*
 * The launcher's main window: it shows the page MainWindowViewModel.Content holds, through the page
 * template of its view model type, and swaps pages when Content changes.
 */
using System.Windows;

namespace Brabefen.ShareDorveTro.BootStrapper
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
