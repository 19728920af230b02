using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Navigation;
using NationalInstruments.WIFCore.ViewModels;

namespace NationalInstruments.WIFCore.Converters
{
    public class ExtensionsVMURLConverter : IValueConverter
    {
        /// <summary>
        /// Maps an extension view model to a navigation URI. A true parameter asks for a real page
        /// URI for Home instead of the literal name. value must be a non-null ExtensionsViewModel.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {            
            ExtensionsViewModel ext = value as ExtensionsViewModel;
            // A supplied parameter must be a bool or the cast throws.
            bool removeIndex = (bool)(parameter ?? false); // Checking for param = null for silverlight.

            // Handle weird case where Home Extension contains "Home" or "WIF" but Extensions Extension contains "WIF".
            // Or empty string is passed in (i.e. on initial population).
            if ((!removeIndex && ext.ControlName == "Home") || (ext.ControlName == "Extensions"))
            {
                // "Extensions" is always returned as its bare name, and so is "Home" unless
                // removeIndex is set.
                return ext.ControlName;
            }

            // If it is an empty string or currrently set to Home, generate the correct mapping.
            if (ext.ControlName == "Home")
            {
                if (removeIndex)
                {
                    // We need to special case Home and lie about the URL because that is how LabVIEW expects it right now.
                    UriMapper uriMapper = App.Current.Resources["uriMapper"] as UriMapper;
                    if (uriMapper != null)
                    {
                        // Pull the URL from Index 0 (index) and pass that along to LabVIEW. 
                        return uriMapper.UriMappings[0].MappedUri.ToString();
                    }
                    else
                    {
                        return "/Views/WIFCorePage.xaml";
                    }
                }
            }

            // E.g. ControlName "Foo" with EntryPoint "Views/Page.xaml" gives
            // "/Foo;component/Views/Page.xaml".
            return "/" + ext.ControlName + ";component/" + ext.EntryPoint;
        }

        /// <summary>
        /// Inverse of Convert: takes the assembly name before ";component" and looks up its view
        /// model. The result is null when no extension matches.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string uri = value as string;
            string extensionName = string.Empty;
            bool shouldNotExpectIndexedURL = (bool)(parameter ?? false); // Checking for param = null for silverlight.

            if ((!shouldNotExpectIndexedURL && (uri == "Home" || uri == string.Empty)) || uri == "Extensions")
            {
                // This boolean is false when we are browsing to "Home" in LabVIEW Hyperlink navigation.
                // The empty URI of the first navigation is the Home page too.
                extensionName = (uri == string.Empty) ? "Home" : uri;
            }
            else
            {
                // In the LabVIEW case where the URL is /niwif?1,0,~Services~OPCClients~10~System~HTTPClient~WIF~CommonControls~WIFCoreApplication~Views~WIFCorePage.xaml we need to set the uri correctly.
                if (shouldNotExpectIndexedURL)
                {
                    if (uri == "Home" || uri == string.Empty)
                    {
                        // We need to special case Home and lie about the URL because that is how LabVIEW expects it right now.
                        UriMapper uriMapper = App.Current.Resources["uriMapper"] as UriMapper;
                        if (uriMapper != null)
                        {
                            // Pull the URL from Index 0 (index) and pass that along to LabVIEW. 
                            uri = uriMapper.UriMappings[0].MappedUri.ToString();
                        }
                    }
                }

                string[] splitter = new string[] { ";component" };
                
                // A URI without ";component", such as the mapped home page, is kept whole.
                string[] split = uri.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                if (split.Length > 0)
                {
                    // "/Foo;component/Views/Page.xaml" yields "/Foo" and then "Foo". The first
                    // character is assumed to be "/".
                    extensionName = split[0].Substring(1); // Remove leading "/".
                }
            }

            ExtensionsViewModel extension = ExtensionsViewModel.FindExtension(extensionName);

            return extension;
        }
    }
}
