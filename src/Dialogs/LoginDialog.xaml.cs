using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace NationalInstruments.WIFCore.Dialogs
{
    public partial class LoginDialog : ChildWindow
    {
        public LoginDialog()
        {
            InitializeComponent();
            // The title comes from StringLibrary, so it follows the UI culture chosen at startup.
            this.Title = StringLibrary.LoginDialogTitle;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the ChildWindow; callers read Username and Password
            // afterwards.
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Gets the username retrieved from the username textbox.
        /// </summary>
        public string Username
        {
            // Returned exactly as typed, untrimmed, and possibly empty.
            get { return this._userNameTextBox.Text; }
        }

        /// <summary>
        /// Gets the password retrieved from the password box.
        /// </summary>
        public string Password
        {
            get { return this._passwordBox.Password; }
        }

        /// <summary>
        /// Accommodates the user pressing the Enter key by accepting the dialog.
        /// </summary>
        /// <param name="sender">unused sender</param>
        /// <param name="e">unused event args</param>
        private void ChildWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter accepts from either box, even when a field is still empty.
                this.DialogResult = true;
            }
        }
    }
}
