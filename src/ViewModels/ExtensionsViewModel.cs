using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Xml;
using ni.auth.client;
using NationalInstruments.WIFCore.Constants;
using NationalInstruments.WIFCore.Utilities;
using NationalInstruments.WIFCore.Views;

namespace NationalInstruments.WIFCore.ViewModels
{
    /// <summary>
    /// ViewModel file for the ExtensionsCollection model.
    /// </summary>
    public class ExtensionsViewModel : INotifyPropertyChanged
    {
        #region Constructors

        /// <summary>
        /// Fills the shared extension lists with information from the 
        /// ExtensionsCollection model.
        /// </summary>
        /// <param name="model">ExtensionsCollection model.</param>
        public static void InitExtensionsList(Extensions model)
        {
            // Each call appends to the shared static lists without clearing them, so calling this
            // twice duplicates every entry.
            ExtensionsViewModel ext;
            foreach (var extension in model.Extension ?? new ExtensionsExtension[0])
            {
                ext = new ExtensionsViewModel(extension);
                // Every extension goes into both lists: this one backs FindExtension, the other
                // backs the extensions grid.
                AllExtensionsList.Add(ext); // preserve this list for binding FindExtension
                BindingExtensionsList.Add(ext); // actual binding list for the extensions grid
            }

            // Home and Extensions are added only to AllExtensionsList, so FindExtension can
            // resolve them while the grid never shows them. Home requires no permissions.
            AllExtensionsList.Add(new ExtensionsViewModel()
                {
                    Name = StringLibrary.HomePageTitle,
                    ControlName = "Home",
                    Permissions = new string[0]
                });

            AllExtensionsList.Add(new ExtensionsViewModel()
                {
                    Name = StringLibrary.ExtensionsPageName,
                    ControlName = "Extensions",
                    Permissions = new string[] { "ManageExtensions" }
                });
        }

        /// <summary>
        /// Gets all the extensions in ExtensionsViewModel
        /// </summary>
        public static ObservableCollection<ExtensionsViewModel> GetExtensionsList()
        {
            return AllExtensionsList;
        }

        public static ObservableCollection<ExtensionsViewModel> GetViewExtensionsList()
        {
            return BindingExtensionsList;
        }

        /// <summary>
        /// Searches the ExtensionsViewModel list for the 'name' extension.
        /// </summary>
        /// <param name="name">Name of the extension to search in the ExtensionsViewModel list.</param>
        /// <returns>ExtensionsViewModel extension with 'name'.</returns>
        public static ExtensionsViewModel FindExtension(string name)
        {
            // Matches on ControlName, not Name. Returns null when nothing matches; with
            // duplicates, the first entry added wins.
            return AllExtensionsList.FirstOrDefault(ext => ext.ControlName == name);
        }

        public static void RetrieveExtensionIcons()
        {
            foreach (var ext in BindingExtensionsList)
            {
                // Each download is queued on the shared serializer. Both image handlers call
                // ItemProcessed, so every item reports completion whether the image opens or
                // fails.
                IconSerializer.Enqueue(
                    new ProcessSerializer.QElement()
                    {
                        action = ext.RetrieveExtensionIcon,
                        op = "process"
                    });
            }
            // A "stop" element with no action is queued after the last download.
            IconSerializer.Enqueue(
                new ProcessSerializer.QElement()
                {
                    action = null,
                    op = "stop"
                });
        }

        /// <summary>
        /// Constructor for an uninitialized ExtensionsViewModel, this is used for the Home 
        /// and Extensions Pages.
        /// </summary>
        public ExtensionsViewModel()
        {
            
            // Home and Extensions entries start enabled and have no Path or Model.
            _IsEnabled = true;
            
        }

        /// <summary>
        /// Constructor to initialize a new ExtensionsViewModel from an ExtensionsExtension model.
        /// </summary>
        /// <param name="extension">ExtensionsExtension model used to initialize.</param>
        public ExtensionsViewModel(ExtensionsExtension extension)
        {
            // When the model leaves Localized unspecified, the extension counts as localized.
            Localized = extension.LocalizedSpecified ? extension.Localized : true;

            if (extension.DisplayInfo != null)
            {
                String path = extension.DisplayInfo.Path.Trim();

                // Outside English UI cultures, a localized extension loads a culture-specific
                // file. For example, "Info.xml" becomes "Info.de.xml" under German.
                if (!System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("en") && Localized)
                {
                    string cultureName = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                    // Chinese uses "zh-Hans" instead of the bare two-letter code, so "Info.xml"
                    // becomes "Info.zh-Hans.xml".
                    if (cultureName == "zh")
                        cultureName = cultureName + "-Hans";

                    path = System.IO.Path.ChangeExtension(path, cultureName);
                    
                    path = path + ".xml";
                }
                

                // Name and Description are filled in later by the callback. If the download or
                // parse fails, they stay null.
                AssignStringFromRemoteFile(
                    App.BuildAbsoluteUri(path, extension.Directory.Trim() + "/" + path),
                    AssignDisplayInfoCallback);
            }
            else
            {
                Name = StringLibrary.UnknownExtensionName;
                Description = StringLibrary.UnknownExtensionDesc;
            }

            // Path is appended to the service URL in ChangeIsEnabled.
            Path = extension.Directory;

            this.Permissions = extension.ACL.RequiredPermissions;

            // Assigned to the field, not the property, so construction does not send a change
            // request to the server. Unspecified means enabled.
            this._IsEnabled = extension.IsEnabledSpecified ? extension.IsEnabled : true;

            ControlPath = extension.Control.ControlPath.Trim();
            ControlName = extension.Control.Value.Trim();
            EntryPoint = extension.Control.EntryPoint.Trim();
            HelpPath = extension.Help;

            Model = extension;
        }

        #endregion

        #region Asynchronous routines and callbacks

        /// <summary>
        /// Starts downloading the icon provided by the Model of this ViewModel.
        /// </summary>
        public void RetrieveExtensionIcon()
        {
            var uri = App.BuildAbsoluteUri(
                Model.Icon.Trim(),
                Model.Directory.Trim() + "/" + Model.Icon.Trim());
            var image = new BitmapImage();
            // Handlers are attached before UriSource is set, because setting UriSource starts the
            // load.
            image.ImageOpened += ImageDownloadSuccessful;
            image.ImageFailed += ImageDownloadFailed;
            // IgnoreImageCache forces a fresh fetch from the server.
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            image.UriSource = uri;
        }

        /// <summary>
        /// Event handler for image download failed.
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">ExceptionRoutedEventArgs</param>
        private void ImageDownloadFailed(object sender, System.Windows.ExceptionRoutedEventArgs e)
        {
            // The fallback icon is a relative URI resolved inside the application package.
            BitmapImage img = new BitmapImage(new Uri("Images/Error.png", UriKind.Relative))
                {CreateOptions = BitmapCreateOptions.IgnoreImageCache};
            // Icon is assigned on the image's dispatcher, so the bound UI is updated on its own
            // thread.
            img.Dispatcher.BeginInvoke(new Action(() => Icon = img));
            IconSerializer.ItemProcessed();
        }

        /// <summary>
        /// Event handler for when the image was downloaded successfully.
        /// </summary>
        /// <param name="sender">object</param>
        /// <param name="e">RoutedEventArgs</param>
        private void ImageDownloadSuccessful(object sender, System.Windows.RoutedEventArgs e)
        {
            BitmapImage img = sender as BitmapImage;
            img.Dispatcher.BeginInvoke(new Action(() =>
            {
                Icon = img;
            }));
            IconSerializer.ItemProcessed();
        }

        /// <summary>
        /// Making a web request for a file on the local http server containing the content we 
        /// need to assign to an ExtensionsViewModel.
        /// </summary>
        /// <param name="uri">The location of the file.</param>
        /// <param name="callback">The callback to assign the text.</param>
        private void AssignStringFromRemoteFile(Uri uri, SendOrPostCallback callback)
        {
            // Captured on the calling thread so the callback runs back on it. The constructor must
            // therefore run where a SynchronizationContext exists.
            var context = SynchronizationContext.Current;
            var request = WebRequest.Create(uri) as HttpWebRequest;

             
            request.BeginGetResponse(asyncResult =>
            {
                HttpWebResponse response = null;
                try
                {
                    response = request.EndGetResponse(asyncResult) as HttpWebResponse;

                    // Ownership of the response passes to the callback, which closes it. On any
                    // exception nothing is posted and the view model keeps its defaults.
                    context.Post(callback, response);
                }
                catch (Exception)
                {
                    if (response != null)
                        response.Close();
                }
            }, request);

        }

        /// <summary>
        /// Callback for obtaining the DisplayInfo file from an extension.
        /// </summary>
        /// <param name="state">HttpWebResponse response.</param>
        private void AssignDisplayInfoCallback(object state)
        {
            HttpWebResponse response = null;
            Stream responseStream = null;
            XmlReader reader = null;

            try
            {
                response = state as HttpWebResponse;

                responseStream = response.GetResponseStream();

                // Fragment conformance accepts content with more than one top-level element.
                // Comments and processing instructions are skipped.
                XmlReaderSettings settings = new XmlReaderSettings
                    {
                        ConformanceLevel = ConformanceLevel.Fragment,
                        IgnoreComments = true,
                        IgnoreProcessingInstructions = true,
                    };

                reader = XmlReader.Create(responseStream, settings);

                // Move to the data element with name equal to the first display name attribute
                reader.ReadToDescendant("data");

                // Name attribute is used to determine if element is Name or Description
                string name = reader.GetAttribute("name");

                // Move to the value element of the data element and read content
                reader.ReadToDescendant("value");
                string value = reader.ReadElementContentAsString();

                // Their order does not matter, since AssignAttribute maps by the name attribute.
                AssignAttribute(name, value);

                // ReadToFollowing is used here because the reader has already left the first value
                // element. Only the first two data elements are read.
                reader.ReadToFollowing("data");

                name = reader.GetAttribute("name");

                reader.ReadToDescendant("value");
                value = reader.ReadElementContentAsString();

                AssignAttribute(name, value);
            }
            catch (XmlException)
            {
            }
            catch (WebException)
            {
            }
            finally
            {
                // Closed in reverse order of opening.
                if (reader != null) reader.Close();
                if (responseStream != null) responseStream.Close();
                if (response != null) response.Close();
            }

        }

        #endregion

        #region Private tools for ExtensionsViewModel

        /// <summary>
        /// Names other than DisplayName and Description are ignored.
        /// </summary>
        private void AssignAttribute(string name, string value)
        {
            if (name == "DisplayName")
                Name = value;
            else if (name == "Description")
                Description = value;
        }

        #endregion

        #region Member data & properties

        // Singletons
        private static ObservableCollection<ExtensionsViewModel> AllExtensionsList =
            new ObservableCollection<ExtensionsViewModel>();

        /// <summary>
        /// Same instances as in AllExtensionsList, minus the Home and Extensions pages.
        /// </summary>
        private static ObservableCollection<ExtensionsViewModel> BindingExtensionsList =
            new ObservableCollection<ExtensionsViewModel>();

        private static ProcessSerializer IconSerializer = new ProcessSerializer();

        // Member data backers
        private BitmapImage _Icon;
        private string _Name, _Description;
        private bool _IsEnabled;

        /// <summary>
        /// Property for Icon.
        /// </summary>
        public BitmapImage Icon
        {
            get { return _Icon; }
            set { _Icon = value; NotifyPropertyChanged("Icon"); }
        }

        /// <summary>
        /// Property for Name.
        /// </summary>
        public string Name
        {
            get { return _Name; }
            private set { _Name = value; NotifyPropertyChanged("Name"); }
        }

        /// <summary>
        /// Path to this extension's local server.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Property for Description
        /// </summary>
        public string Description
        {
            get { return _Description; }
            set { _Description = value; NotifyPropertyChanged("Description"); }
        }

        /// <summary>
        /// IsEnabled for Extension
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return _IsEnabled;
            }
            set
            {
                // The field changes immediately, but PropertyChanged for IsEnabled is raised only
                // after the server answers.
                _IsEnabled = value;
                ChangeIsEnabled();
            }
        }

        /// <summary>
        /// Is the Extension localized.
        /// </summary>
        public bool Localized { get; private set; }

        /// <summary>
        /// Use a web request as if this was done by a browser posting a form response,
        /// to change the IsEnabled to the current value. 
        /// </summary>
        private void ChangeIsEnabled()
        {
            // Captured so the completion callback runs on the setter's thread.
            var context = SynchronizationContext.Current;

            // An entry with a null Path produces a URL ending in "/".
            string serviceUri = App.HttpScheme + App.ServerIP + "/" + ServiceNames.WifCoreServiceName
                + "/" + ServiceNames.ExtensionsMethodName + "/" + Path;

            var changeRequest = NIAuthenticator.Instance.CreateWebRequest(new Uri(serviceUri));
            changeRequest.Method = "POST";
            changeRequest.ContentType = "application/x-www-form-urlencoded";
            changeRequest.BeginGetRequestStream(asyncResult =>
            {
                try
                {
                    var stream = changeRequest.EndGetRequestStream(asyncResult);
                    var writer = new StreamWriter(stream);
                    // The form body is "&IsEnabled=True" or "&IsEnabled=False". The value is read from
                    // the property when the request stream opens.
                    writer.Write("&IsEnabled=" + (IsEnabled ? "True" : "False"));
                    writer.Flush();
                    stream.Close();
                    changeRequest.BeginGetResponse(ChangeIsEnabledComplete, new ChangeCompleteArgs(changeRequest, context));
                }
                catch (WebException)
                {
                    // A device that can't be reached refuses the change, as a failed response does.
                    context.Post(ChangeIsEnabledCallback, false);
                }
            }, changeRequest);
        }

        /// <summary>
        /// Assigns the _IsEnabled member data based on the success of the request.
        /// </summary>
        /// <param name="asyncResult">AsyncResult</param>
        private void ChangeIsEnabledComplete(IAsyncResult asyncResult)
        {
            ChangeCompleteArgs args = asyncResult.AsyncState as ChangeCompleteArgs;

            WebResponse webResponse = null;
            try
            {
                webResponse = args.Request.EndGetResponse(asyncResult);
                // Any response without a WebException counts as success. Other exception types are
                // not caught here.
                args.Context.Post(ChangeIsEnabledCallback, true);
            }
            catch (WebException)
            {
                args.Context.Post(ChangeIsEnabledCallback, false);
            }
            finally
            {
                if (webResponse != null)
                {
                    webResponse.Close();
                }
            }
        }

        /// <summary>
        /// Assigns the member data for ChangeIsEnabled() complete.
        /// </summary>
        /// <param name="state">Boolean, success or failure of request.</param>
        private void ChangeIsEnabledCallback(object state)
        {
            var success = (bool)state;
            if (success)
            {
                NotifyPropertyChanged("IsEnabled");
            }
            else
            {
                // Flips the field back to its value before the request, so that bound controls
                // show the device's state again.
                this._IsEnabled = !this._IsEnabled;
                NotifyPropertyChanged("IsEnabled");
            }
        }

        /// <summary>
        /// Property for ControlPath.
        /// </summary>
        public string ControlPath { get; private set; }

        /// <summary>
        /// Property for EntryPoint.
        /// </summary>
        public string EntryPoint { get; private set; }

        /// <summary>
        /// Property for ControlName.
        /// </summary>
        public string ControlName { get; private set; }

        /// <summary>
        /// Permissions associated with this extension, if any.
        /// </summary>
        public string[] Permissions { get; set; }

        /// <summary>
        /// Help path for this extension, if any.
        /// </summary>
        public string HelpPath { get; private set; }

        /// <summary>
        /// Property for Model.
        /// </summary>
        public ExtensionsExtension Model { get; private set; }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// PropertyChanged event handler.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raise PropertyChanged event if there are subscribers.
        /// </summary>
        /// <param name="propertyName">Property.</param>
        private void NotifyPropertyChanged(string propertyName)
        {
            // Handlers are invoked on the calling thread. Callers in this class reach it through
            // the captured context or the dispatcher.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Convenient data structure to pass the request and context around in asynchronous
        /// requests.
        /// </summary>
        private class ChangeCompleteArgs
        {
            /// <summary>
            /// Web Request property.
            /// </summary>
            public WebRequest Request { get; private set; }
            /// <summary>
            /// Synchronization context property.
            /// </summary>
            public SynchronizationContext Context { get; private set; }

            /// <summary>
            /// Constructor to initialize the member data.
            /// </summary>
            /// <param name="request">Web request.</param>
            /// <param name="context">Synchronization context.</param>
            public ChangeCompleteArgs(WebRequest request, SynchronizationContext context)
            {
                this.Request = request;
                this.Context = context;
            }
        }

        #endregion
    }
}
