// Stand-ins for the maker's configuration controls (NationalInstruments.Config.MAX) and its
// host bridge (NationalInstruments.WIF.Utils).
using System.Windows.Browser;
using System.Windows.Controls;

namespace NationalInstruments.Config.MAX
{
    /// <summary>A dialog that only shows its title while the user waits.</summary>
    public class WaitDialog : ChildWindow
    {
    }

    /// <summary>The device-settings section of the home page.</summary>
    public class DeviceSettingsSection : UserControl
    {
        /// <summary>Loads the section's content once.</summary>
        public void LoadContent()
        {
            if (Content == null)
            {
                Content = new TextBlock { Text = "Device settings loaded" };
            }
        }
    }
}

namespace NationalInstruments.WIF.Utils
{
    /// <summary>Tells the page that hosts the application about what it does.</summary>
    public class ExternalHostApp
    {
        public static ExternalHostApp Current { get; } = new ExternalHostApp();

        public void NotifyRebootStarted()
        {
            HtmlPage.Window.Invoke("NotifyRebootStarted");
        }
    }
}
