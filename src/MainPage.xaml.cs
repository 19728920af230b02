namespace NationalInstruments.WIFCore
{
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Browser;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Serialization;
using ni.auth.client;
using NationalInstruments.Config.MAX;
using NationalInstruments.WIF.Utils;
using NationalInstruments.WIFCore.Constants;
using NationalInstruments.WIFCore.Converters;
using NationalInstruments.WIFCore.Dialogs;
using NationalInstruments.WIFCore.Utilities;
using NationalInstruments.WIFCore.ViewModels;

public partial class MainPage : UserControl
{
    private const int RebootTimerInterval = 5;
    private const double RebootPingThresholdTime = 5.0;
    private const int IncreasedHeartbeatInterval = 5;

    #region Data Members
    private DispatcherTimer _rebootTimer = new DispatcherTimer();
    private uint _rebootTimeout = 120;
    private int _waitForReboot = 15;
    private int _heartbeatInterval = 30;
    private DispatcherTimer _heartbeatTimer = new DispatcherTimer();
    private DispatcherTimer _fastHeartbeatTimer = new DispatcherTimer();
    private int _rebootTimePassed;

    private string _customTitle = string.Empty;

    private List<WebRequest> _outstandingRequests = new List<WebRequest>();
    private WaitDialog _waitDialog = new WaitDialog();

    private ExtensionsViewModel _fixedPersonality = null;
    private List<ExtensionsViewModel> _blackList = new List<ExtensionsViewModel>();

    private LostConnectionDialog _lostConnectionDlg = null;

    private UIExtensionHandler _extensionCache = new UIExtensionHandler();

    private WebRequest _rebootRequest;
    private WebRequest _heartbeatRequest;
    private NIAuthenticator _authClient;
    private bool _customHomePage;
    private bool _loggedIn;
    private DeviceInfoViewModel _deviceInfoViewModel = DeviceInfoViewModel.GetDeviceInfo();
    #endregion Data Members

    #region Methods
    public MainPage()
    {
        InitializeComponent();
        
        // Set up any default customizations based on the values of our resources.
        SetupCustomizations();

        // Attach navigation handlers to the extension container frame.
        _contentFrame.Navigating += new NavigatingCancelEventHandler(ContentFrameNavigating);
        _contentFrame.Navigated += new NavigatedEventHandler(ContentFrameNavigationComplete);

        // Create our authenticator component.
        _authClient = NIAuthenticator.CreateInstance(new Uri(App.HttpScheme + App.ServerIP));
        _authClient.LoginCompleted += new NIAuthenticator.LoginCompletedEventHandler(LoginComplete);
        _authClient.LogoutCompleted += new NIAuthenticator.LogoutCompletedEventHandler(LogoutComplete);
        _authClient.PermissionsChanged += new NIAuthenticator.PermissionsChangedEventHandler(PermissionsChanged);

        // Set up our wait dialog.
        _waitDialog.Title = StringLibrary.RebootWaitDialogTitle;

        // Setup our reboot and heartbeat timer.
        _rebootTimer.Interval = new TimeSpan(0, 0, RebootTimerInterval);
        _rebootTimer.Tick += new EventHandler(RebootTimerTick);
        _heartbeatTimer.Interval = new TimeSpan(0, 0, _heartbeatInterval);
        _heartbeatTimer.Tick += new EventHandler(HeartbeatTimerTick);
        _fastHeartbeatTimer.Interval = new TimeSpan(0, 0, IncreasedHeartbeatInterval);
        _fastHeartbeatTimer.Tick += new EventHandler(HeartbeatTimerTick);
        // Only the normal heartbeat starts here. The fast timer runs only while the connection is
        // lost.
        _heartbeatTimer.Start();

        _lostConnectionDlg = new LostConnectionDialog(this);

        if (_deviceInfoViewModel.Initialized)
        {
            SetRebootButtonStatus();
        }
        else
        {
            // Before device info arrives, the reboot button state and the menu wait for the
            // Initialized change. Read-only and desktop flags are not yet known.
            _deviceInfoViewModel.PropertyChanged += new PropertyChangedEventHandler(DeviceInfoViewModelPropertyChanged);
        }

        // Check to see if we can update our permissions, in case we're running on the cRIO with a logged in user.
        _authClient.UpdatePermissions();

        _extensionCache.Add(ExtensionsViewModel.FindExtension("Home"), _homeButton);
        _extensionCache.Add(ExtensionsViewModel.FindExtension("Extensions"), _extensionsButton);

        /* Hooks up to extension enable state change notifications.  If any extensions are enabled/disabled, we want to reconfigure 
         * the menu buttons.  Notice that we must remove navigation buttons if an extension is disabled.  This is why 
         * we need to go through the code-path of recreating our buttons. */
        ObservableCollection<ExtensionsViewModel> extList = ExtensionsViewModel.GetExtensionsList();

        // call for the retrieval of phased in icons but do not care for result as this is for asynchronous "update"
        ExtensionsViewModel.RetrieveExtensionIcons();

        foreach (ExtensionsViewModel extension in extList)
        {
            extension.PropertyChanged += new PropertyChangedEventHandler(ExtensionsViewModelPropertyChanged);
        }

        // With security enabled, the menu is built later from PermissionsChanged, so buttons are
        // not shown before the user's rights are known.
        if (_authClient.SecurityStatus != NIAuthenticator.BackendSecurityStatus.Enabled)
        {
            RefreshExtensions();
        }
    }

    private void SetupCustomizations()
    {
        // If the developer chose a custom reboot timeout value, it will be applied here.  Default is 120 seconds.
        if (Application.Current.Resources.Contains("RebootTimeout"))
        {
            // A value that is not a number, or is out of range, falls back to the default.
            try
            {
                _rebootTimeout = UInt32.Parse(Application.Current.Resources["RebootTimeout"].ToString());
            }
            catch (FormatException)
            {
                _rebootTimeout = 120;
            }
            catch (OverflowException)
            {
                _rebootTimeout = 120;
            }
        }

        //if the developer chose a value of a second or higher for the reboot poll delay
        if (Application.Current.Resources.Contains("RebootWait"))
        {
            // RebootWait should be a multiple of RebootTimerInterval (5) so that RebootTimerTick's
            // equality test can match it.
            try
            {
                _waitForReboot = Int32.Parse(Application.Current.Resources["RebootWait"].ToString());
            }
            catch (FormatException)
            {
                _waitForReboot = 15;
            }
        }

        //if the developer chose a heartbeat timeout value, it will be applied here, else the default of 30 secs will be used
        if (Application.Current.Resources.Contains("HeartbeatTimer"))
        {
            try
            {
                _heartbeatInterval = Int32.Parse(Application.Current.Resources["HeartbeatTimer"].ToString());
            }
            catch (FormatException)
            {
                _heartbeatInterval = 30;
            }
        }

        // If the developer has chosen a different title to display in the banner and web page title.
        if (Application.Current.Resources.Contains("title"))
        {
            _customTitle = Application.Current.Resources["title"].ToString();
        }

        // If the developer chose to fix the WIF instance to a personality, it will be handled here.
        if (Application.Current.Resources.Contains("personality"))
        {
            string personalityURI = Application.Current.Resources["personality"].ToString();

            _fixedPersonality = ExtensionsViewModel.FindExtension(personalityURI);

            // If we don't find our personality, then look up white and black lists.
            if (_fixedPersonality == null)
            {
                // A personality resource that names no known extension is treated as the path of a
                // personality file with white and black lists.
                RetrieveWhiteBlackLists();
            }
        }

        // Handles the case for the developer to choose one of the extensions as the home page rather than the default WIF home page.
        if (Application.Current.Resources.Contains("CustomHomePage"))
        {
            UriMapper map = Application.Current.Resources["uriMapper"] as UriMapper;

            if (map != null)
            {
                ExtensionsViewModel extension = ExtensionsViewModel.FindExtension((string)Application.Current.Resources["CustomHomePage"]);

                if (extension != null)
                {
                    ExtensionsVMURLConverter converter = new ExtensionsVMURLConverter();
                    Uri homePageSource = new Uri((string)converter.Convert(extension, typeof(string), false, null), UriKind.Relative);

                    // We need to map both Extensions and Empty URIs to our new home page.
                    map.UriMappings[0].MappedUri = homePageSource;
                    map.UriMappings[1].MappedUri = homePageSource;

                    // Create new navigation button to add to the navigation menu and cache.
                    RadioButton newNavButton = CreateNavigationButton(extension);

                    // If the developer chose not to display the icon of the selected these are not to be shown.
                    string customHomeIgnoreIcon = Application.Current.Resources["CustomHomePageIgnoreIcon"] as string;

                    bool ignoreHomeIcon = false;

                    // Both a missing value and an unparsable value leave the extension's own icon
                    // in place.
                    if (bool.TryParse(customHomeIgnoreIcon, out ignoreHomeIcon))
                    {
                        if (ignoreHomeIcon)
                        {
                            Image homePageImage = _homeButton.Content as Image;
                            Image extensionImage = newNavButton.Content as Image;

                            if (homePageImage != null && extensionImage != null)
                            {
                                extensionImage.Source = homePageImage.Source;
                            }
                        }
                    }

                    // The button is added to the cache here, so RefreshExtensions finds it and
                    // does not create a second one.
                    _buttonPanel.Children.Add(newNavButton);
                    _extensionCache.Add(extension, newNavButton);

                    _customHomePage = true;
                }
            }
        }

        // Check for and handle theming and logo customizations.
        RetrieveCustomTheme();
        RetrieveCustomLogo();
    }

    private void RetrieveWhiteBlackLists()
    {
        if (Application.Current.Resources.Contains("personality"))
        {
            string personalityURI = Application.Current.Resources["personality"] as string;

            // An empty resource string throws here, because index 0 is read before anything else
            // checks it. The same holds for the theme and logo lookups.
            if (personalityURI[0] != '/')
            {
                personalityURI = personalityURI.Insert(0, "/");
            }

            HttpWebRequest request = HttpWebRequest.CreateHttp(App.HttpScheme + App.ServerIP + personalityURI);
            request.BeginGetResponse(ListResponseCallback, request);
        }
    }

    private void ListResponseCallback(IAsyncResult asyncResult)
    {
        HttpWebRequest request = asyncResult.AsyncState as HttpWebRequest;

        try
        {
            HttpWebResponse response = request.EndGetResponse(asyncResult) as HttpWebResponse;

            using (Stream stream = response.GetResponseStream())
            {
                XmlSerializer ser = new XmlSerializer(typeof(Personality));

                Personality cp = ser.Deserialize(stream) as Personality;

                if (cp != null)
                {
                    // The list is built on the UI thread, where the menu reads it, and the menu is
                    // built again, since it may have been built before the list arrived.
                    Dispatcher.BeginInvoke(() =>
                    {
                        BuildBlackList(cp);
                        RefreshExtensions();
                    });
                }
            }
        }
        catch (Exception)
        {
            // Clearing a list allows us to maintain a non-null list of black lists.  Not defining a personality file will result 
            // in a no-op black list.
            _blackList.Clear();
        }
    }

    private void BuildBlackList(Personality personality)
    {
        // If the white list is defined, use it to build the black list.
        if (personality.WhiteList != null && personality.WhiteList.Length > 0)
        {
            List<ExtensionsViewModel> whiteList = new List<ExtensionsViewModel>();

            foreach (string uri in personality.WhiteList)
            {
                ExtensionsViewModel whiteListedVM = ExtensionsViewModel.FindExtension(uri);

                if (whiteListedVM != null)
                {
                    whiteList.Add(whiteListedVM);
                }
            }

            // Get the entire possible set of extensions.
            ObservableCollection<ExtensionsViewModel> extensions = ExtensionsViewModel.GetExtensionsList();

            // An extension not found in the whitelist is hidden. If no whitelist entry resolves,
            // every extension is hidden.
            _blackList = extensions.Except(whiteList).ToList();
        }
        else if (personality.BlackList != null && personality.BlackList.Length > 0)
        {
            foreach (string uri in personality.BlackList)
            {
                ExtensionsViewModel blackListedVM = ExtensionsViewModel.FindExtension(uri);

                if (blackListedVM != null)
                {
                    _blackList.Add(blackListedVM);
                }
            }                
        }
    }

    private void RetrieveCustomTheme()
    {
        if (Application.Current.Resources.Contains("theme"))
        {
            string themeURI = Application.Current.Resources["theme"] as string;

            if (themeURI[0] != '/')
            {
                themeURI = themeURI.Insert(0, "/");
            }

            HttpWebRequest request = HttpWebRequest.CreateHttp(App.HttpScheme + App.ServerIP + themeURI);
            request.BeginGetResponse(ThemeResponseCallback, request);
        }
        else
        {
            // Since no theme is available apply our default theme.
            ApplyDefaultTheme();
        }
    }

    private void ThemeResponseCallback(IAsyncResult asyncResult)
    {
        HttpWebRequest request = asyncResult.AsyncState as HttpWebRequest;

        try
        {
            HttpWebResponse response = request.EndGetResponse(asyncResult) as HttpWebResponse;

            using (StreamReader stream = new StreamReader(response.GetResponseStream()))
            {
                string themeXAML = stream.ReadToEnd();

                // XAML must be parsed on the UI thread, and this callback does not run on it. The
                // theme is used only when all three brushes are present.
                // Markup that does not parse to a dictionary gives the default theme.
                Dispatcher.BeginInvoke(() =>
                {
                    ResourceDictionary theme = null;

                    try
                    {
                        theme = XamlReader.Load(themeXAML) as ResourceDictionary;
                    }
                    catch
                    {
                    }

                    if (theme != null)
                    {
                        Brush bannerBG = theme["BannerBackgroundBrush"] as Brush;
                        Brush bannerDiv = theme["BannerDividerBrush"] as Brush;
                        Brush navBG = theme["NavigationPaneBackgroundBrush"] as Brush;

                        if (bannerBG == null  || bannerDiv == null  || navBG == null )
                        {
                            ApplyDefaultTheme();
                        }
                        else
                        {
                            _banner.Background = bannerBG;
                            _borderRect.Fill = bannerDiv;
                            _buttonBackground.Background = navBG;
                        }
                    }
                    else
                    {
                        ApplyDefaultTheme();
                    }
                });
            }
        }
        catch
        {
            // Any failure, such as a missing file, a network error or a bad response, falls back
            // to the default theme.
            Dispatcher.BeginInvoke(() => { ApplyDefaultTheme(); });
        }
    }

    private void RetrieveCustomLogo()
    {
        if (Application.Current.Resources.Contains("logo"))
        {
            string logoURI = Application.Current.Resources["logo"] as string;

            if (logoURI[0] != '/')
            {
                logoURI = logoURI.Insert(0, "/");
            }

            BitmapImage logoSource = new BitmapImage();
            logoSource.ImageOpened += new EventHandler<RoutedEventArgs>(LogoImageOpened);
            logoSource.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(LogoImageFailed);
            logoSource.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // Setting UriSource starts the download, so both handlers are attached first.
            // IgnoreImageCache makes a changed logo on the device show without stale cache data.
            logoSource.UriSource = new Uri(App.HttpScheme + App.ServerIP + logoURI);
        }
        else
        {
            // Since no logo is available apply our default logo.
            ApplyDefaultLogo();
        }
    }

    private void LogoImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(() => { ApplyDefaultLogo(); });
    }

    private void LogoImageOpened(object sender, RoutedEventArgs args)
    {
        BitmapImage imgSrc = sender as BitmapImage;

        Dispatcher.BeginInvoke(() =>
        {
            _bannerLogo.Source = imgSrc;
        });
    }

    private void ApplyDefaultTheme()
    {
        _banner.Background = Application.Current.Resources["DefaultBannerBackground"] as Brush;
        _borderRect.Fill = Application.Current.Resources["DefaultBannerRectBrush"] as Brush;
        _buttonBackground.Background = new SolidColorBrush((Color)Application.Current.Resources["DefaultButtonBackgroundColor"]);
    }

    private void ApplyDefaultLogo()
    {
        _bannerLogo.Source = new BitmapImage(new Uri("Images/NI_Logo_White.png", UriKind.Relative));
    }

    void HeartbeatTimerTick(object sender, EventArgs e)
    {
        // A ping that is still pending is not replaced, so a slow device never gets several
        // heartbeat requests piling up.
        if (_heartbeatRequest == null)
        {
            MakeHeartbeatRequest();
        }
    }

    public void MakeHeartbeatRequest()
    {
        // The older ping is aborted before a new one starts. Its callback then fails, and its
        // finally block leaves the reference to the newer request in place.
        if (_heartbeatRequest != null)
        {
            try
            {
                _heartbeatRequest.Abort();
            }
            catch
            {
            }
        }

        // Create a Ping Request Object in order to track the start time of this request.
        HttpWebRequest request = WebRequest.Create(App.HttpScheme + App.ServerIP + "/" + ServiceNames.WifCoreServiceName + "/" + ServiceNames.PingMethodName) as HttpWebRequest;
        request.BeginGetResponse(HeartbeatRequestComplete, new PingRequestArgs() { Request = request, StartTime = DateTime.Now });

        _heartbeatRequest = request;
    }

    private void HeartbeatRequestComplete(IAsyncResult asyncResult)
    {
        PingRequestArgs args = asyncResult.AsyncState as PingRequestArgs;
        WebRequest request = args.Request;
        WebResponse response = null;

        try
        {
            response = request.EndGetResponse(asyncResult);

            // The normal heartbeat timer is stopped only while a lost connection is being handled,
            // or during a reboot. A success seen in that state means the device came back.
            if (!_heartbeatTimer.IsEnabled)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    // Looks like the device recovered!  Start the normal heartbeat timer and
                    // close our Connection Lost Dialog.
                    _lostConnectionDlg.Close();
                    _fastHeartbeatTimer.Stop();

                    // Now reload the page upon a successful heartbeat.
                    HtmlPage.Document.Submit();
                });
            }
        }
        catch (SecurityException)
        {
            // Ticks divided by TicksPerSecond is a long of whole seconds that widens to double. A
            // failure after 7.8 seconds is passed as 7.
            HandleTargetConnectionLost((DateTime.Now - args.StartTime).Ticks / TimeSpan.TicksPerSecond);
        }
        catch (WebException)
        {
            HandleTargetConnectionLost((DateTime.Now - args.StartTime).Ticks / TimeSpan.TicksPerSecond);
        }
        catch
        {
        }
        finally
        {
            if (response != null)
            {
                response.Close();
            }

            // This is cleared on success and on failure alike. Otherwise HeartbeatTimerTick would
            // never send another ping. A newer request that has replaced this one stays.
            System.Threading.Interlocked.CompareExchange(ref _heartbeatRequest, null, request);
        }
    }

    private void HandleTargetConnectionLost(double elapsedTime)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Check if our heartbeat timer is running if so disable it and switch to a fast heartbeat to speed
            // up recovery time if the target comes back.
            if (_heartbeatTimer.IsEnabled)
            {
                _heartbeatTimer.Stop();
                _fastHeartbeatTimer.Start();               
                _lostConnectionDlg.Show();
            }

            // A failure later than 5 seconds retries right away. A faster failure, such as an
            // immediate refusal, waits for the next 5 second fast tick. This keeps a dead device
            // from being pinged in a tight loop.
            if (elapsedTime > RebootPingThresholdTime)
            {
                MakeHeartbeatRequest();
            }
        });
    }

    private void DeviceInfoViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Initialized" && _deviceInfoViewModel.Initialized)
        {
            SetRebootButtonStatus();
            RefreshExtensions();
        }
        else if (e.PropertyName == "Hostname" && _contentFrame.Source != null)
        {
            SetTitleText(_contentFrame.Source.ToString());
        }
    }

    private void ExtensionsViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsEnabled")
        {
            RefreshExtensions();
        }
    }
    #endregion Methods

    #region Security Handlers

    private void PermissionsChanged(object sender, PermissionsChangedEventArgs args)
    {
        var rebootPermissions = from p in args.Permissions
                                where p.Name.Equals("Reboot", StringComparison.InvariantCultureIgnoreCase)
                                select p.Name;

        Dispatcher.BeginInvoke(() =>
        {
            // The Reboot permission name is matched case-insensitively. The query runs later on
            // the UI thread, against the same permissions collection.
            _rebootButton.IsEnabled = (rebootPermissions.Count() != 0);

            // Recreate our navigation menu.
            RefreshExtensions();

            // Hide the current extension if the user's security permissions don't allow them to access it.
            Uri frameUri = _contentFrame.CurrentSource;

            if (frameUri != null)
            {
                ExtensionsVMURLConverter converter = new ExtensionsVMURLConverter();
                ExtensionsViewModel extVM = converter.ConvertBack(frameUri.ToString(), typeof(ExtensionsViewModel), _customHomePage, null) as ExtensionsViewModel;

                // The current page is left when the new permissions hide it, and the frame falls
                // back to Home.
                if (extVM != null && !ShouldShowExtension(extVM))
                {
                    // Uncheck the currently selected extension's navigation button
                    RadioButton selectedButton = _extensionCache.GetButton(extVM);

                    if (selectedButton != null)
                    {
                        selectedButton.IsChecked = false;
                    }

                    // Default to the Home extension.
                    _contentFrame.Navigate(new Uri("Home", UriKind.Relative));
                }
            }
        });
    }

    private void LogoutComplete(object sender, LogoutCompletedEventArgs e)
    {
        // Reset the login button state in the event we logged out.
        if (e.Error == null && e.Code == 200)
        {
            _loggedIn = false;

            Dispatcher.BeginInvoke(() =>
            {
                _loginButton.Content = StringLibrary.LoginButtonText;
            });                
        }
    }

    private void LoginButtonClick(object sender, RoutedEventArgs e)
    {
        if (!_loggedIn)
        {
            LoginDialog dialog = new LoginDialog();
            dialog.Closed += new EventHandler(LoginDialogClosed);
            dialog.Show();
        }
        else
        {
            // Logout automatically instead of popping a dialog asking for credentials.
            _authClient.LogoutAsync();
        }
    }

    private void LoginDialogClosed(object sender, EventArgs e)
    {
        LoginDialog dialog = sender as LoginDialog;

        if (dialog.DialogResult == true)
        {
            _authClient.Username = dialog.Username;
            _authClient.Password = dialog.Password;

            WaitDialog loginWaitDialog = new WaitDialog() { Title = StringLibrary.WaitLoginDialogTitle };
            loginWaitDialog.Show();

            _authClient.LoginAsync(loginWaitDialog);
        }
    }

    private void LoginComplete(object sender, LoginCompletedEventArgs e)
    {
        WaitDialog loginWaitDlg = e.UserState as WaitDialog;

        Dispatcher.BeginInvoke(() =>
        {
            // The wait dialog comes back through the login user state. LoginDialogClosed passes it
            // in, so it is closed whether login succeeds or fails.
            loginWaitDlg.Close();

            if (e.Code == 200)
            {
                _loggedIn = true;
                _loginButton.Content = StringLibrary.LogoutButtonText;
            }
            else
            {
                MessageBox.Show(StringLibrary.LoginErrorDialogText, StringLibrary.LoginErrorDialogTitle, MessageBoxButton.OK);
            }
        });
    }

    private bool ShouldShowExtension(ExtensionsViewModel extension)
    {
        // If the extension is not enabled, it will not be visible to anyone.
        if (extension == null || !extension.IsEnabled)
        {
            return false;
        }

        // The blacklist is checked before any permission test, so a blacklisted extension stays
        // hidden even for a user with every permission.
        if (_blackList.Contains(extension))
        {
            return false;
        }

        // The built-in Home page is shown only when no custom home page replaced it. Otherwise the
        // custom home extension's own button stands in for it.
        if (extension.ControlName == "Home")
        {
            if (!_customHomePage)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        else if (extension.ControlName == "Extensions" 
                && _deviceInfoViewModel.ReadOnlyFileSystem)
        {
            return false;
        }
        else if (extension != null)
        {
            string[] permissions = extension.Permissions;

            if (permissions != null && permissions.Length > 0)
            {
                var principalNames = from p in _authClient.Permissions
                                    select p.Name;
                var intersection = principalNames.Intersect(permissions, StringComparer.InvariantCultureIgnoreCase);

                // If we found some form of commonality between the logged in principal and the required principals for
                // the extension, then return true, otherwise false.
                if (intersection != null)
                {
                    // The user must hold every permission the extension lists. Matching is
                    // case-insensitive, so with a list of two names the user needs both. Duplicate
                    // names in the list can make the count fall short, because Intersect removes
                    // duplicates.
                    return intersection.Count() == permissions.Length;
                }

                else
                {
                    return permissions.Length == 0;
                }
            }

            return true;
        }

        return false;
    }

    private bool ShouldDisplayExtensionContent(ExtensionsViewModel extension)
    {
        // Allow users to browse content when access control is either disabled or open.
        if (_authClient.SecurityStatus == NIAuthenticator.BackendSecurityStatus.Disabled
            || _authClient.SecurityStatus == NIAuthenticator.BackendSecurityStatus.Open)
        {
            return true;
        }

        return ShouldShowExtension(extension);
    }
    #endregion Security Handlers

    #region Extension Navigation Menu
    private void ForceLogout()
    {
        _authClient.RevokeSession();

        _loggedIn = false;
        _loginButton.Content = StringLibrary.LoginButtonText;
    }

    private void ContentFrameNavigating(object sender, NavigatingCancelEventArgs e)
    {
        Uri uri = e.Uri;

        ExtensionsVMURLConverter converter = new ExtensionsVMURLConverter();
        // ConvertBack may return null for a URI that maps to no extension; ShouldShowExtension
        // then refuses it.
        ExtensionsViewModel extVM = converter.ConvertBack(uri.ToString(), typeof(ExtensionsViewModel), _customHomePage, null) as ExtensionsViewModel;

        e.Cancel = !ShouldDisplayExtensionContent(extVM);
    }

    private void ContentFrameNavigationComplete(object sender, NavigationEventArgs e)
    {
        Page page = e.Content as Page;

        if (page != null)
        {
            // Convert the returned content frame source from a URL to a ViewModel.
            string url = e.Uri.ToString();
            ExtensionsViewModel extVM = new ExtensionsVMURLConverter().ConvertBack(url, typeof(ExtensionsViewModel), _customHomePage, CultureInfo.InvariantCulture) as ExtensionsViewModel;

            if (extVM != null)
            {
                // Update the Help button to point at the content of the currently selected page and title
                SetupHelpButton(url);
                string hostName = _deviceInfoViewModel.Hostname;
                if (String.IsNullOrEmpty(hostName) || hostName == "unknown")
                {
                    hostName = App.ServerIP;
                }

                string title = (String.IsNullOrEmpty(_customTitle) ? hostName : _customTitle) + " : " + extVM.Name;
                _titleBlock.Text = title;

                page.Title = (String.IsNullOrEmpty(_customTitle) ? StringLibrary.WIFTitleText : _customTitle);

                RadioButton selectedButton = _extensionCache.GetButton(extVM);

                // Handles an extension being navigated to from a direct, external URL.
                if (selectedButton != null)
                {
                    selectedButton.IsChecked = true;
                }
            }
        }
    }

    private void SetTitleText(string url)
    {
        ExtensionsViewModel extVM = new ExtensionsVMURLConverter().ConvertBack(url, typeof(ExtensionsViewModel), _customHomePage, CultureInfo.InvariantCulture) as ExtensionsViewModel;

        if (extVM != null)
        {
            string hostName = _deviceInfoViewModel.Hostname;
            if (String.IsNullOrEmpty(hostName) || hostName == "unknown")
            {
                hostName = App.ServerIP;
            }

            string title = (String.IsNullOrEmpty(_customTitle) ? hostName : _customTitle) + " : " + extVM.Name;

            Page page = _contentFrame.Content as Page;

            // Handles the case where the user has not visited a page so Content is null
            if (page != null)
            {
                page.Title = String.IsNullOrEmpty(_customTitle) ? StringLibrary.WIFTitleText : _customTitle;
            }

            _titleBlock.Text = title;
        }
    }

    private void RefreshExtensions()
    {
        ObservableCollection<ExtensionsViewModel> visibleExtensions = ExtensionsViewModel.GetExtensionsList();

        ExtensionsVMURLConverter converter = new ExtensionsVMURLConverter();

        // A fixed personality hides the whole menu column and goes straight to that extension.
        // This happens on every refresh, so each permission or enable change navigates there
        // again.
        if (_fixedPersonality != null)
        {
            // If we are a fixed personality, hide the extension menu buttons, etc. that are
            // unnecessary and only show those pertinent to the specified personality.
            _buttonPanel.Visibility = Visibility.Collapsed;
            _mainGrid.ColumnDefinitions[0].Width = new GridLength(0);

            string personalityUrl = converter.Convert(_fixedPersonality, typeof(string), _customHomePage, null) as string;
            _contentFrame.Navigate(new Uri(personalityUrl, UriKind.Relative));
        }

        // Update the actual Visible Extensions collection
        if (visibleExtensions != null)
        {
            foreach (ExtensionsViewModel extension in visibleExtensions)
            {
                // An error with one extension is swallowed, so the rest of the menu is still
                // built.
                try
                {
                    RadioButton button = _extensionCache.GetButton(extension);

                    // Create our new nav button and extension as long as the extension is not the current custom home page extension.
                    if (ShouldShowExtension(extension))
                    {
                        if (button == null)
                        {
                            button = CreateNavigationButton(extension);

                            _buttonPanel.Children.Add(button);
                            _extensionCache.Add(extension, button);
                        }
                        else
                        {
                            // Only add the control if it's not already present
                            // Note that we don't need to remember the control.  This is handled by the cache already.
                            if (!_buttonPanel.Children.Contains(button))
                            {
                                _buttonPanel.Children.Add(button);
                            }
                        }
                    }
                    else if (button != null)
                    {
                        _buttonPanel.Children.Remove(button);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }

    private RadioButton CreateNavigationButton(ExtensionsViewModel extension)
    {
        RadioButton navigationButton = new RadioButton();

        ExtensionsVMURLConverter converter = new ExtensionsVMURLConverter();

        // Setup the properties (tool tip, style, etc.) of the button
        navigationButton.Style = Application.Current.Resources["NavigationButton"] as Style;
        navigationButton.DataContext = extension;

        // The Tag binds to the extension itself through the converter. NavigateButtonClick
        // navigates to that converted URL.
        navigationButton.SetBinding(RadioButton.TagProperty, new Binding() { Converter = converter });

        Image image = new Image();

        image.SetBinding(Image.SourceProperty, new Binding() { Path = new PropertyPath("Icon"), Source = extension });

        navigationButton.Content = image;
        navigationButton.SetBinding(ToolTipService.ToolTipProperty, new Binding("Name"));
        navigationButton.Click += new RoutedEventHandler(NavigateButtonClick);

        return navigationButton;
    }

    private void NavigateButtonClick(object sender, RoutedEventArgs e)
    {
        RadioButton btn = sender as RadioButton;

        string url = btn.Tag.ToString();

        // Navigate to the URL specified in the Radio Button's Tag or to the mapped URI if the custom home page is set.
        _contentFrame.Navigate(new Uri(url, UriKind.Relative));
    }

    private void SetupHelpButton(string url)
    {
        // Navigate the help button based on the extension the user clicked on
        string culture = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        // Chinese help files sit in a folder named zh-Hans. Other languages use the plain
        // two-letter code, for example "de".
        if (culture.Contains("zh"))
        {
            culture += "-Hans";
        }

        if (url == "Home" || url.Length == 0)
        {
            _helpButton.Tag = new Uri(App.HttpScheme + App.ServerIP + "/WIF/Core/Help/" + culture + "/WIFHelp.htm", UriKind.Absolute);
        }
        else if (url == "Extensions")
        {
            _helpButton.Tag = new Uri(App.HttpScheme + App.ServerIP + "/WIF/Core/Help/" + culture + "/ExtensionsHelp.htm", UriKind.Absolute);
        }
        else
        {
            ExtensionsVMURLConverter converter = new ExtensionsVMURLConverter();
            ExtensionsViewModel extVM = converter.ConvertBack(url, typeof(ExtensionsViewModel), _customHomePage, null) as ExtensionsViewModel;

            if (extVM != null)
            {
                // Extensions without localized help always use the English folder.
                if (!extVM.Localized)
                {
                    culture = "en";
                }

                string helpPath = extVM.HelpPath;
                // Path.GetDirectoryName may give back backslashes. For "help/index.htm" with
                // culture "de" the result is "help/de/index.htm".
                string folderPath = System.IO.Path.GetDirectoryName(helpPath);
                folderPath += "/" + culture;
                helpPath = folderPath + "/" + System.IO.Path.GetFileName(helpPath);

                _helpButton.Tag = App.BuildAbsoluteUri(helpPath, extVM.Path + "/" + helpPath);
            }
        }
    }

    // Launch the help page from the button tag
    private void HelpButtonClick(object sender, RoutedEventArgs e)
    {
        // The tag is set only after a page has loaded; a click before that does nothing.
        if (_helpButton.Tag != null)
        {
            HtmlPage.Window.Navigate((Uri)_helpButton.Tag, "_blank");
        }
    }
    #endregion Extension Navigation Menu

    #region Reboot Handlers

    private void SetRebootButtonStatus()
    {
        if (_deviceInfoViewModel.IsDesktop)
        {
            // Desktop hosts cannot be restarted from here, so the button is removed, not just
            // hidden.
            _mainButtonStack.Children.Remove(_rebootButton);
        }
        else
        {
            _rebootButton.Visibility = Visibility.Visible;
        }
    }

    private void RebootButtonClick(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(StringLibrary.RebootWarningMessageText, StringLibrary.RebootWarningDialogTitle, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
        {
            // The normal heartbeat is stopped so the expected outage during a reboot does not show
            // the lost-connection dialog.
            _heartbeatTimer.Stop();            

            StartRebootTarget();
        }
        
    }

    private void StartRebootTarget()
    {
        // Clear any outstanding requests.
        ClearOutstandingRequests();

        _rebootTimePassed = 0;

        string requestURL = App.HttpScheme + App.ServerIP + "/" + ServiceNames.SysAdminServiceName + "/" + ServiceNames.RebootMethodName;

        // Create the request through our authenticator object.
        _rebootRequest = _authClient.CreateWebRequest(new Uri(requestURL));
        _rebootRequest.Method = "POST";

        ExternalHostApp.Current.NotifyRebootStarted();

        // The reboot POST may never answer while the device goes down. Its result is ignored, and
        // the timer decides when to start pinging.
        _rebootRequest.BeginGetResponse(RebootCallback, null);
        _waitDialog.Show();
        _rebootTimer.Start();
    }

    private void RebootCallback(IAsyncResult asyncResult)
    {
        WebResponse response = null;

        try
        {
            // Errors and aborts here are expected because the device is restarting. Only the
            // response is closed.
            response = _rebootRequest.EndGetResponse(asyncResult);
        }
        catch
        { 
        }
        finally 
        {
            if (response != null)
            {
                response.Close();
            }
        }
    }

    private void RebootTimerTick(object sender, EventArgs e)
    {
        _rebootTimePassed += RebootTimerInterval;

        // If we've exceeded the wait time, abort our other request start talking to the target
        if (_rebootTimePassed == _waitForReboot)
        {
            _rebootRequest.Abort();

            StartResponseCall();
        }
        // If we're after the wait time and no outstanding requests exist, start talking to target.
        else if (_rebootTimePassed >= _waitForReboot && _outstandingRequests.Count == 0)
        {
            StartResponseCall();
        }

        // Elapsed time only grows in steps of 5, so the timeout is seen on the first tick past it.
        // With the default 120 that tick is at 125 seconds, not at 120.
        if (_rebootTimePassed > _rebootTimeout)
        {
            ClearOutstandingRequests();

            _rebootTimer.Stop();
            // Hiding the main grid after a failed reboot leaves only the banner on screen until
            // the page is reloaded.
            _mainGrid.Visibility = Visibility.Collapsed;
            _waitDialog.Close();
            MessageBox.Show(StringLibrary.RebootErrorDialogText, StringLibrary.RebootErrorText, MessageBoxButton.OK);
        }
    }

    private void StartResponseCall()
    {
        string url = App.HttpScheme + App.ServerIP + "/" + ServiceNames.WifCoreServiceName + "/" + ServiceNames.PingMethodName;
        HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
        request.Method = "GET";

        // Pings are added and removed on the UI thread and on the callbacks' pool threads.
        lock (_outstandingRequests)
        {
            _outstandingRequests.Add(request);
        }

        // Start the response call, tracking the start time of this request.
        request.BeginGetResponse(ResponseCallCallback, new PingRequestArgs() { Request = request, StartTime = DateTime.Now });
    }

    private void ResponseCallCallback(IAsyncResult asyncResult)
    {
        PingRequestArgs args = asyncResult.AsyncState as PingRequestArgs;
        WebRequest request = args.Request;

        try
        {
            WebResponse response = request.EndGetResponse(asyncResult);
            response.Close();

            Dispatcher.BeginInvoke(() =>
            {
                _waitDialog.Close();
                // The page reloads on the first successful ping after a restart. The timer is
                // stopped first so no more ticks fire before the reload.
                if (_rebootTimer.IsEnabled)
                {
                    _rebootTimer.Stop();
                }
                
                // Reload the page.
                HtmlPage.Document.Submit();
            });
        }
        catch
        {
            // Request didn't make it or timed out, try it again:  this is kinda junk, unless we want to make a
            // better effort at knowing if our requests are timing out or aborting.  Requests will probably abort since
            // we're talking to a non-listening target and with timeouts (if we choose to add timeout widgets), we'll
            // restart our ping requests.

            if (((DateTime.Now - args.StartTime).Ticks / TimeSpan.TicksPerSecond) > RebootPingThresholdTime)
            {
                StartResponseCall();   
            }
        }
        finally
        {
            // Remove at the end no matter what happens with the code above
            lock (_outstandingRequests)
            {
                _outstandingRequests.Remove(request);
            }
        }        
    }

    private void ClearOutstandingRequests()
    {
        // Aborting makes each pending callback fail, and their finally blocks remove them from the
        // list, at once or later, so the loop runs over a copy, taken under the list's lock.
        lock (_outstandingRequests)
        {
            foreach (HttpWebRequest request in _outstandingRequests.ToList())
            {
                if (request != null)
                {
                    request.Abort();
                }
            }

            _outstandingRequests.Clear();
        }
    }
        
    private class PingRequestArgs
    {
        public WebRequest Request { get; set; }
        public DateTime StartTime { get; set; }
    }

    private void OutputDebugString(string debugString)
    {
    }
    #endregion
}
}
