// Example extension served by the device stand-in: a page that shows the time it opened.
using System;
using System.Windows.Controls;

namespace ExampleClock.Views
{
    public partial class ClockPage : Page
    {
        public ClockPage()
        {
            InitializeComponent();
            _time.Text = "Opened at " + DateTime.Now.ToString("T");
        }
    }
}
