using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using NationalInstruments.WIFCore.ViewModels;

namespace NationalInstruments.WIFCore.Views
{
    /// <summary>
    /// It is the code behind of the WIF core page that displays all extensions for modification.
    /// </summary>
    public partial class ExtensionsView : Page
    {
        /// <summary>
        /// Constructor that binds the item's source on initialization.
        /// </summary>
        public ExtensionsView()
        {
            this.InitializeComponent();
            // Binds to the list without Home and Extensions, so those pages never appear as grid
            // rows.
            this._extensionsGrid.ItemsSource = ExtensionsViewModel.GetViewExtensionsList();

            // Headers are set by index, so the XAML column order must be control, enabled,
            // description.
            this._extensionsGrid.Columns[0].Header = StringLibrary.ExtensionControlColumnHeader;
            this._extensionsGrid.Columns[1].Header = StringLibrary.ExtensionsIsEnabledColumnHeader;
            this._extensionsGrid.Columns[2].Header = StringLibrary.ExtensionDescriptionColumnHeader;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
        }
    }
}
