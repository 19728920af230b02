// Stand-in for the web browser and the Silverlight plug-in: it runs the real application on a UI
// thread, answers the browser services that the application asks for, prints what a browser
// would show outside the page, and takes typed commands that look at the page and act on it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Browser
{
    internal sealed class Program : IBrowserHost
    {
        private readonly List<object> _shown = new List<object>();
        private MessageBoxResult _nextAnswer = MessageBoxResult.OK;
        private volatile bool _messageShown;

        public IDictionary<string, string> QueryString { get; private set; }

        public string UserAgent
        {
            // A fixed string, whatever machine runs this; a browser reports its own user agent.
            get { return "Mozilla/5.0 (X11; Linux x86_64) BrowserStandIn/1.0"; }
        }

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Browser <page URL> [Key=Value ...] [--lang en-US]");
                return 2;
            }
            var page = new Uri(args[0]);
            var culture = new CultureInfo("en-US");
            var initParams = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--lang" && i + 1 < args.Length)
                {
                    culture = new CultureInfo(args[++i]);
                }
                else if (args[i].Contains('='))
                {
                    string[] pair = args[i].Split(new[] { '=' }, 2);
                    initParams[pair[0]] = pair[1];
                }
            }

            var browser = new Program { QueryString = ParseQuery(page.Query) };
            HtmlPage.Host = browser;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            var ui = new Thread(() =>
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Dispatcher.Main.Run();
            }) { IsBackground = true };
            ui.Start();

            browser.OnUiThread(() =>
            {
                var app = new NationalInstruments.WIFCore.App();
                app.Host.Source = page;
                app.RaiseStartup(initParams);
            });

            // Commands wait for the page to load, as a person waits for the browser: until the
            // root visual is shown or a message box has been answered, for ten seconds at most.
            for (int i = 0; i < 200 && Application.Current.RootVisual == null && !browser._messageShown; i++)
            {
                Thread.Sleep(50);
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                if (words[0] == "quit")
                {
                    break;
                }
                if (words[0] == "wait")
                {
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                    continue;
                }
                browser.OnUiThread(() => browser.Command(words));
            }
            browser.OnUiThread(() => Application.Current.RaiseExit());
            return 0;
        }

        private static IDictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>();
            foreach (string part in query.TrimStart('?').Split('&').Where(p => p.Length > 0))
            {
                string[] pair = part.Split(new[] { '=' }, 2);
                result[Uri.UnescapeDataString(pair[0])] = pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "";
            }
            return result;
        }

        private static void Print(string text)
        {
            Console.Out.WriteLine(text);
        }

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        private void OnUiThread(Action action)
        {
            new DispatcherSynchronizationContext(Dispatcher.Main).Send(_ => action(), null);
        }

        private void Command(string[] words)
        {
            try
            {
                switch (words[0])
                {
                    case "show":
                        Show();
                        break;
                    case "answer":
                        _nextAnswer = words[1] == "cancel" ? MessageBoxResult.Cancel : MessageBoxResult.OK;
                        break;
                    case "click":
                        var button = (ButtonBase)Find(words[1]);
                        if (button.IsEnabled)
                        {
                            button.OnClick();
                        }
                        break;
                    case "type":
                        object field = Find(words[1]);
                        string text = words.Length > 2 ? words[2] : "";
                        if (field is PasswordBox)
                        {
                            ((PasswordBox)field).Password = text;
                        }
                        else
                        {
                            ((TextBox)field).Text = text;
                        }
                        break;
                    case "key":
                        ((UIElement)Find(words[1])).RaiseKeyDown(new KeyEventArgs((Key)Enum.Parse(typeof(Key), words[2], true)));
                        break;
                    default:
                        Print("Error: unknown command " + words[0]);
                        break;
                }
            }
            catch (Exception ex)
            {
                Print("Error: " + ex.Message);
            }
        }

        /// <summary>An element by its number in the last show, or by its name.</summary>
        private object Find(string reference)
        {
            int number;
            if (int.TryParse(reference, out number))
            {
                return _shown[number - 1];
            }
            var all = new List<object>();
            Collect(Application.Current.RootVisual, all);
            ChildWindow.OpenWindows.ForEach(w => Collect(w, all));
            return all.OfType<FrameworkElement>().First(e => e.Name == reference);
        }

        private static void Collect(object node, List<object> all)
        {
            var element = node as FrameworkElement;
            if (element != null)
            {
                all.Add(element);
                foreach (object child in element.LogicalChildren)
                {
                    Collect(child, all);
                }
            }
        }

        private void Show()
        {
            _shown.Clear();
            Walk(Application.Current.RootVisual, 0);
            foreach (ChildWindow window in ChildWindow.OpenWindows.ToList())
            {
                Print("dialog:");
                Walk(window, 1);
            }
            Print("---");
        }

        private void Walk(object node, int depth)
        {
            var element = node as FrameworkElement;
            if (element == null)
            {
                return;
            }
            _shown.Add(element);
            bool collapsed = element.Visibility == Visibility.Collapsed;
            Print(_shown.Count + " " + new string(' ', depth * 2) + Describe(element) + (collapsed ? " collapsed" : ""));
            if (!collapsed)
            {
                foreach (object child in element.LogicalChildren)
                {
                    Walk(child, depth + 1);
                }
            }
        }

        private static string Describe(FrameworkElement element)
        {
            var parts = new List<string> { element.GetType().Name };
            if (!string.IsNullOrEmpty(element.Name))
            {
                parts.Add(element.Name);
            }
            var content = element as ContentControl;
            var brush = (element as Control)?.Background ?? (element as Border)?.Background ?? (element as Rectangle)?.Fill;
            var image = (element as Image)?.Source as BitmapImage;
            AddText(parts, "", (element as TextBlock)?.Text ?? (element as TextBox)?.Text ?? content?.Content as string);
            AddText(parts, "title=", (element as Page)?.Title ?? (element as ChildWindow)?.Title);
            AddText(parts, "tag=", element.Tag);
            AddText(parts, "tooltip=", ToolTipService.GetToolTip(element));
            AddText(parts, "source=", (element as System.Windows.Controls.Frame)?.Source);
            AddText(parts, "columns=", element is DataGrid ? string.Join("|", ((DataGrid)element).Columns.Select(c => c.Header)) : null);
            if (brush != null)
            {
                parts.Add("brush=" + brush);
            }
            if (image != null)
            {
                parts.Add("image=" + image + (image.Failed ? " (failed)" : ""));
            }
            if ((element as ToggleButton)?.IsChecked == true)
            {
                parts.Add("checked");
            }
            if ((element as Control)?.IsEnabled == false)
            {
                parts.Add("disabled");
            }
            return string.Join(" ", parts);
        }

        private static void AddText(List<string> parts, string label, object value)
        {
            if (value != null)
            {
                parts.Add(label + "\"" + value.ToString().Replace("\n", "\\n") + "\"");
            }
        }

        /// <summary>
        /// Returns at once instead of waiting for a click: an OKCancel box gets the answer queued
        /// by the last "answer" command, and any other box gets OK. The queue then goes back to OK,
        /// so each "answer" counts for the next OKCancel box only. The first box shown also ends
        /// the wait for the page to load.
        /// </summary>
        public MessageBoxResult ShowMessage(string text, string caption, MessageBoxButton button)
        {
            Print("MessageBox: " + caption + ": " + text);
            _messageShown = true;
            MessageBoxResult answer = button == MessageBoxButton.OKCancel ? _nextAnswer : MessageBoxResult.OK;
            _nextAnswer = MessageBoxResult.OK;
            return answer;
        }

        /// <summary>
        /// Only prints the address and target; a browser would open the address in that window or
        /// frame.
        /// </summary>
        public void Navigate(Uri uri, string target)
        {
            Print("Navigate: " + uri + " " + target);
        }

        /// <summary>
        /// Prints the script instead of running it as JavaScript in the page.
        /// </summary>
        public void Eval(string script)
        {
            Print("Eval: " + script);
        }

        /// <summary>
        /// Prints only the function name. The arguments are dropped, and no script function in the
        /// page is called.
        /// </summary>
        public void Invoke(string name, object[] args)
        {
            Print("Invoke: " + name);
        }

        /// <summary>
        /// A browser would post the page's form and show the page it gets back. Here the whole
        /// process ends with code 0 right after "Reload" is printed, so no later command runs and
        /// Exit is never raised on the application.
        /// </summary>
        public void Submit()
        {
            Print("Reload");
            Environment.Exit(0);
        }
    }
}
