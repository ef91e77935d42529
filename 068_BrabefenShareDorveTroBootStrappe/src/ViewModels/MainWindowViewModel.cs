/*
 * Holds the setup state shared across the launcher in one process-wide instance, reached through
 * Instance. Pages and bindings read and set the license key, activation flags, setup name, window
 * and error text here. Properties with backing fields raise PropertyChanged when set, so WPF
 * bindings refresh. Content picks the page being shown, and it starts on a BootStrapperViewModel.
 */
using System.ComponentModel;
using System.Windows;

namespace Brabefen.ShareDorveTro.BootStrapper.ViewModels
{
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        #region Private Members

        /// <summary>
        /// The static constructor fills this before any static member is used, so Instance normally
        /// finds it already set.
        /// </summary>
        private static MainWindowViewModel _instance = null;
        static readonly object _lockObject;
        private string _licenseKey;
        private string _errorMessage;
        private bool _isLicenseActivated;
        private ViewModelBase _content;

        #endregion

        #region Constructors

        /// <summary>
        /// The CLR runs this once, before the first use of Instance. The lock object must be
        /// created first because the locks below need it.
        /// </summary>
        static MainWindowViewModel()
        {
            _lockObject = new object();

            if (_instance == null)
            {
                lock (_lockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new MainWindowViewModel();
                    }
                }
            }
        }

        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Properties
        public static MainWindowViewModel Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        // The second null test inside the lock stops two threads that both saw
                        // null from each creating an instance.
                        if (_instance == null)
                        {
                            _instance = new MainWindowViewModel();
                        }
                    }
                }
                return _instance;
            }
        }

        public ViewModelBase Content
        {
            get
            {
                // On the first read, a BootStrapperViewModel is created, so that is the first
                // page. Setting Content to null makes the next read create a fresh one.
                if (_content == null)
                {
                    _content = new BootStrapperViewModel();
                }
                return _content;
            }
            set
            {
                _content = value;
                // A bound content host swaps to the new page only because this event is raised.
                this.RaisePropertyChangedEvent("Content");
            }
        }

        public string LicenseKey
        {
            get
            {
                // A null key reads back as an empty string, so callers and bindings never get
                // null. For example, after LicenseKey = null the getter returns string.Empty.
                if (_licenseKey == null)
                {
                    _licenseKey = string.Empty;
                }
                return _licenseKey;
            }
            set
            {
                _licenseKey = value;
                this.RaisePropertyChangedEvent("LicenseKey");
            }
        }
        
        public bool IsLicenseActivated
        {
            get
            {
                return _isLicenseActivated;
            }
            set
            {
                _isLicenseActivated = value;
                this.RaisePropertyChangedEvent("IsLicenseActivated");
            }
        }

        /// <summary>
        /// These auto-properties raise no PropertyChanged, so a bound control does not see later
        /// changes to them.
        /// </summary>
        public bool IsOnlineActivationSelected { get; set; }

        public Window Bootstrapper { get; set; }

        public string SetupName { get; set; }

        public string ErrorMessage
        {
            get
            {
                if (_errorMessage == null)
                {
                    _errorMessage = string.Empty;
                }
                return _errorMessage;
            }
            set
            {
                _errorMessage = value;
                this.RaisePropertyChangedEvent("ErrorMessage");
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// With no subscribers nothing happens. The name must match the property name exactly, or
        /// bindings to that property stay stale.
        /// </summary>
        public void RaisePropertyChangedEvent(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
