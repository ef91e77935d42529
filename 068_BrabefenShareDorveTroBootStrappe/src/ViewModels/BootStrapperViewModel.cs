/*
 * The view model of the launcher's bootstrap page (UserControls/BootStrapper), the page that
 * MainWindowViewModel.Content starts on. The page binds nothing of its own.
 */
namespace Brabefen.ShareDorveTro.BootStrapper.ViewModels
{
    public class BootStrapperViewModel : ViewModelBase
    {
    }
}
