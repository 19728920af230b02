// Example extension served by the device stand-in: a page that lists the log's entries.
using System.Windows.Controls;

namespace ExampleLog.Views
{
    public partial class LogPage : Page
    {
        public LogPage()
        {
            InitializeComponent();
            _entries.Text = "No log entries";
        }
    }
}
