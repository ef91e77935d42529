/*
 * Gives the launcher's page view models change notification through PropertyChanged and a shared
 * way to report errors in a dialog box.
 */
using System.ComponentModel;
using System.Windows;

namespace Brabefen.ShareDorveTro.BootStrapper.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Methods
        public void RaisePropertyChangedEvent(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void ShowError(string message)
        {
            // Blocks until the user closes the modal error box.
            MessageBox.Show(message, "Brabefen SharePoint Backup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        #endregion
    }
}
