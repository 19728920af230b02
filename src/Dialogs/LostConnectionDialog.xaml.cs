/*
 * A child window shown when the connection is lost. Its Retry button asks the owning MainPage to
 * send another heartbeat request.
 */
using System.Windows;
using System.Windows.Controls;

namespace NationalInstruments.WIFCore.Dialogs
{
    public partial class LostConnectionDialog : ChildWindow
    {
        private MainPage _parent = null;

        public LostConnectionDialog(MainPage parentPage)
        {
            InitializeComponent();
            _parent = parentPage;

            this.Title = StringLibrary.ConnectionLostDialogTitleText;
        }

        private void RetryButtonClick(object sender, RoutedEventArgs e)
        {
            // The dialog stays open here. Whether it closes is left to MainPage.
            _parent.MakeHeartbeatRequest();
        }
    }
}
