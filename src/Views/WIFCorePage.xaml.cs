/*
 * Binds the home grid to the shared device info view model and, once that model is initialized,
 * shows the desktop section or the device settings section. If the model is not yet initialized
 * when the page is built, the page waits for its Initialized change notification, sets up the
 * sections then, and stops listening.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using NationalInstruments.WIFCore.ViewModels;

namespace NationalInstruments.WIFCore.Views
{
    public partial class WIFCorePage : Page
    {
        private DeviceInfoViewModel _deviceViewModel;

        public WIFCorePage()
        {
            this.InitializeComponent();
            _deviceViewModel = DeviceInfoViewModel.GetDeviceInfo();
            _homeGrid.DataContext = _deviceViewModel;

            if (_deviceViewModel.Initialized)
            {
                SetupSections();
            }
            else
            {
                _deviceViewModel.PropertyChanged += DeviceViewModelPropertyChanged;
            }
        }

        private void SetupSections()
        {
            if (_deviceViewModel.IsDesktop)
            {
                _desktopSection.Visibility = Visibility.Visible;
            }
            else
            {
                _deviceSettingsSection.Visibility = Visibility.Visible;
                // Content is loaded only on a device; the desktop branch loads nothing.
                _deviceSettingsSection.LoadContent();
            }
        }

        private void DeviceViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Initialized")
            {
                SetupSections();
                // Unsubscribing after the first Initialized notification keeps a later one from
                // running setup again and reloading the settings content.
                _deviceViewModel.PropertyChanged -= DeviceViewModelPropertyChanged;
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        /// <summary>
        /// Handler for binding validation errors; no action is taken.
        /// </summary>
        private void GenericBindingValidationError(object sender, ValidationErrorEventArgs e)
        {
        }
    }
}
