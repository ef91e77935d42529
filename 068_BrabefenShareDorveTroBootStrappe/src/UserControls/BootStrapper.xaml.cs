/*
 * Code-behind for the launcher's bootstrap page. Once the XAML is loaded, its bindings resolve
 * against a BootStrapperViewModel.
 */
using System.Windows.Controls;
using Brabefen.ShareDorveTro.BootStrapper.ViewModels;

namespace Brabefen.ShareDorveTro.BootStrapper.UserControls
{
    /// <summary>
    /// Interaction logic for BootStrapper.xaml
    /// </summary>
    public partial class BootStrapper : UserControl
    {
        #region Constructors
        public BootStrapper()
        {
            InitializeComponent();

            // Each control gets its own new view model, not the one that
            // MainWindowViewModel.Content creates.
            this.DataContext = new BootStrapperViewModel();
        }
        #endregion
    }
}
