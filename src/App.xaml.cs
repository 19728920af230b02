using System;
using System.IO;
using System.Xml.Serialization;
using System.Windows;
using System.Net;
using System.Threading;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NationalInstruments.WIFCore.Constants;
using NationalInstruments.WIFCore.ViewModels;

namespace NationalInstruments.WIFCore
{
    public partial class App : Application
    {
        /// <summary>
        /// Only the handlers are wired here. The main page is shown later, once the extension list
        /// has downloaded.
        /// </summary>
        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;
            InitializeComponent();
        }

        public static Uri BuildAbsoluteUri(string url, string relativePath)
        {
            Uri uri = null;

            try
            {
                uri = new Uri(url);
                if (!uri.IsAbsoluteUri)
                {
                    // Relative path was passed in, make it absolute.
                    uri = new Uri(App.HttpScheme + App.ServerIP + "/WIF/" + relativePath, UriKind.RelativeOrAbsolute);
                }
            }
            catch (UriFormatException)
            {
                // Relative path was passed in, make it absolute.
                uri = new Uri(App.HttpScheme + App.ServerIP + "/WIF/" + relativePath, UriKind.RelativeOrAbsolute);
            }

            return uri;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Initialize the WIF Host IP Address and port
            App.ServerIP = new Uri(Application.Current.Host.Source.AbsoluteUri).GetComponents(UriComponents.Host | UriComponents.Port, UriFormat.Unescaped);
            App.ServerIPNoPort = new Uri(Application.Current.Host.Source.AbsoluteUri).GetComponents(UriComponents.Host, UriFormat.Unescaped);
            // Includes "://" so request URLs can be built by plain concatenation.
            App.HttpScheme = new Uri(Application.Current.Host.Source.AbsoluteUri).GetComponents(UriComponents.Scheme, UriFormat.Unescaped) + "://";

            // Show UnsupportedSSLBrowsersMessage if we are running on a non-IE browser we enabled SSL in WIF Settings
            if (HttpScheme == "https://")
            {
                string userAgent = System.Windows.Browser.HtmlPage.BrowserInformation.UserAgent;
                if (userAgent.Contains("MSIE") == false)
                {
                    
                    // The warning is informational; startup carries on after it is dismissed.
                    MessageBox.Show(StringLibrary.UnsupportedSSLBrowsersMessageText, StringLibrary.UnsupportedSSLBrowsersTitleText, MessageBoxButton.OK);
                }

            }

            // Initialize the Language
            // We only want to support zh-CN and not zh-HK or others (if LabVIEW ever supported those languages in the future)
            if ((Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName == "zh") && (Thread.CurrentThread.CurrentCulture.Name != "zh-CN"))
            {
                // Only the UI culture falls back to English; CurrentCulture, and with it number
                // and date formatting, stays as the system set it.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
            }
            else
            {
                // StringLibrary resolves its text from the UI culture, so it follows the system
                // culture here.
                Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
            }
            
            // This is only needed for Safari on Mac in our testing because XAP is loaded from file instead of webserver.
            WebRequest.RegisterPrefix("http://", System.Net.Browser.WebRequestCreator.ClientHttp);
            // Must run before the extension download below so every request from this app uses the
            // client HTTP stack.
            WebRequest.RegisterPrefix("https://", System.Net.Browser.WebRequestCreator.ClientHttp);

            // Load the host parameters into application resources.
            foreach (var param in e.InitParams)
            {
                // Add rejects a key that is already present, so a key given in both the init
                // params and the query string, or one matching a resource declared in App.xaml,
                // fails startup.
                this.Resources.Add(param.Key, param.Value);
            }

            foreach (var key in System.Windows.Browser.HtmlPage.Document.QueryString.Keys)
            {
                this.Resources.Add(key, System.Windows.Browser.HtmlPage.Document.QueryString[key]);
            }

            // Download extensions meta data
            WebClient wc = new WebClient();
            wc.DownloadStringCompleted += new DownloadStringCompletedEventHandler(this.DownloadExtensionsMetaDataCompleted);
            string dataDownloadURL = HttpScheme + ServerIP + "/" + ServiceNames.WifCoreServiceName + "/" + ServiceNames.ExtensionsMethodName;
            wc.DownloadStringAsync(new Uri(dataDownloadURL));
        }

        /// <summary>
        /// The order matters: AllExtensions must be set before anything calls FindExtension, and
        /// the loader and view models must be filled before MainPage is created. On a download
        /// error only a message box appears and no page is ever shown.
        /// </summary>
        private void DownloadExtensionsMetaDataCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // Malformed XML makes Deserialize throw, which ends up in
                // Application_UnhandledException.
                var serializer = new XmlSerializer(typeof(Extensions));

                // Deserialize extensions
                AllExtensions = serializer.Deserialize(new StringReader(e.Result)) as Extensions;

                // Initialize Dynamic Loader
                InitializeDynamicLoader(AllExtensions);

                // Initialize the ViewModels for extensions
                ExtensionsViewModel.InitExtensionsList(AllExtensions);

                // Set Root Visual
                RootVisual = new MainPage();
            }
            else
            {
                MessageBox.Show(StringLibrary.InternalErrorCouldNotRetrieveMetaDataText, 
                                 StringLibrary.InternalErrorMessageBoxTitle, 
                                 MessageBoxButton.OK);
            }
            
        }

        /// <summary>
        /// Returns the first extension whose trimmed Control.Value equals ExtensionName exactly,
        /// case included; the argument itself is not trimmed. Returns null before the list has
        /// loaded or when nothing matches.
        /// </summary>
        public static ExtensionsExtension FindExtension(string ExtensionName)
        {
            ExtensionsExtension retVal = null;
            
            int i = 0;
            bool found = false;
            if ((App.AllExtensions != null) && (App.AllExtensions.Extension != null))
            {
                for (; (i < App.AllExtensions.Extension.Length) && (!found); i++)
                {
                    if (ExtensionName == App.AllExtensions.Extension[i].Control.Value.Trim())
                    {
                        retVal = App.AllExtensions.Extension[i];
                        found = true;
                    }
                }                
            }

            return retVal;
        }

        /// <summary>
        /// Registers one assembly per extension with the DynamicLoader kept under the "loader"
        /// resource key. A null list, or one without extensions, registers nothing.
        /// </summary>
        private static void InitializeDynamicLoader(Extensions exts)
        {
            if (exts != null && exts.Extension != null)
            {
                // Initialize the Dynamic Loader with all the extensions
                DynamicNavigation.Utilities.Loader.DynamicLoader loader = App.Current.Resources["loader"] as DynamicNavigation.Utilities.Loader.DynamicLoader;

                DynamicNavigation.Utilities.Loader.AssemblyDescription entry;
                Uri extensionLocation;
                foreach (ExtensionsExtension ext in exts.Extension)
                {
                    entry = new DynamicNavigation.Utilities.Loader.AssemblyDescription();
                    entry.AssemblyName = ext.Control.Value.Trim();

                    // An absolute ControlPath is used as is; otherwise it is resolved under the
                    // extension's Directory, e.g. Directory "Ext" and ControlPath "Ext.xap" give
                    // ".../WIF/Ext/Ext.xap".
                    extensionLocation = BuildAbsoluteUri(ext.Control.ControlPath, ext.Directory + "/" + ext.Control.ControlPath);

                    entry.Location = extensionLocation;
                    loader.AssemblyDescriptions.Add(entry);
                }
            }
        }

        private void Application_Exit(object sender, EventArgs e)
        {

        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // With a debugger attached the exception is left unhandled so the debugger can break
            // on it.
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                // NOTE: This will allow the application to continue running after an exception has been thrown
                // but not handled. 
                // For production applications this error handling should be replaced with something that will 
                // report the error to the website and stop the application.
                e.Handled = true;

                // Execute in dispatcher so that the stack associated with the thrown exception is unwound before attempting to log errors
                Deployment.Current.Dispatcher.BeginInvoke(() => ReportErrorToDOM(e));
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Escapes the text for a JavaScript string literal. Backslashes are doubled first
                // so the "\n" sequences added later are not doubled too. CRLF is replaced before
                // lone LF or CR so each line break becomes a single \n.
                errorMsg = errorMsg.Replace(@"\", @"\\").Replace('"', '\'').Replace("\r\n", @"\n").Replace("\n", @"\n").Replace("\r", @"\n");
                // Any failure while reporting is swallowed so the report cannot itself raise
                // another unhandled exception.
                System.Windows.Browser.HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
 
        /// <summary>
        /// Empty until Application_Startup fills these from the host page's URI.
        /// </summary>
        public static string ServerIP = "";
        public static string ServerIPNoPort = "";
		public static string HttpScheme = "";
        public static Extensions AllExtensions;
    }
}
