// Stand-in for the Silverlight 5 navigation framework: Frame, UriMapper and their events.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Navigation;

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(object content, Uri uri)
        {
            Content = content;
            Uri = uri;
        }

        public object Content { get; private set; }
        public Uri Uri { get; private set; }
    }

    public class NavigatingCancelEventArgs : EventArgs
    {
        internal NavigatingCancelEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public delegate void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e);

    public sealed class UriMapping
    {
        public Uri Uri { get; set; }
        public Uri MappedUri { get; set; }
    }

    /// <summary>Maps a URI that equals a mapping's Uri to its MappedUri; any other stays as it is.</summary>
    [ContentProperty("UriMappings")]
    public sealed class UriMapper
    {
        public Collection<UriMapping> UriMappings { get; } = new Collection<UriMapping>();

        public Uri MapUri(Uri uri)
        {
            UriMapping mapping = UriMappings.FirstOrDefault(m => m.Uri != null && m.Uri.OriginalString == uri.OriginalString);
            return mapping == null ? uri : mapping.MappedUri;
        }
    }
}

namespace System.Windows.Controls
{
    /// <summary>
    /// Navigates to pages named by URI: "/Assembly;component/Path.xaml", or "/Path.xaml" in the
    /// application's assembly, after the UriMapper. Navigating may cancel; then the page is made.
    /// </summary>
    public class Frame : ContentControl
    {
        private bool _navigationAsked;

        public UriMapper UriMapper { get; set; }

        public Uri Source { get; private set; }

        public Uri CurrentSource { get; private set; }

        public event NavigatingCancelEventHandler Navigating;
        public event NavigatedEventHandler Navigated;

        public bool Navigate(Uri source)
        {
            _navigationAsked = true;
            var navigating = new NavigatingCancelEventArgs(source);
            Navigating?.Invoke(this, navigating);
            if (navigating.Cancel)
            {
                return false;
            }

            Uri mapped = UriMapper == null ? source : UriMapper.MapUri(source);
            LoadPage(mapped, page =>
            {
                Content = page;
                Source = source;
                CurrentSource = source;
                var navigated = new NavigationEventArgs(page, source);
                Navigated?.Invoke(this, navigated);
                (page as Page)?.NavigatedTo(navigated);
            });
            return true;
        }

        /// <summary>Creates the page that the mapped URI names and hands it on.</summary>
        protected virtual void LoadPage(Uri mapped, Action<object> complete)
        {
            complete(XamlLoader.CreateFromComponent(mapped));
        }

        /// <summary>
        /// A frame shown without a navigation of its own goes to the page's fragment, as a browser
        /// does; without a fragment that is the empty URI.
        /// </summary>
        internal static void NavigateInitial(object root)
        {
            var frame = root as Frame;
            if (frame != null && !frame._navigationAsked)
            {
                string fragment = Application.Current.Host.Source.Fragment.TrimStart('#');
                frame.Navigate(new Uri(Uri.UnescapeDataString(fragment), UriKind.Relative));
            }
            var element = root as FrameworkElement;
            if (element != null)
            {
                foreach (object child in element.LogicalChildren.ToList())
                {
                    NavigateInitial(child);
                }
            }
        }
    }
}
