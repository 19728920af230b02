// Stand-in for the Silverlight 5 runtime: brushes, colours and images. Nothing is drawn; an
// image is downloaded, or read from the application's resources, and reports the outcome.
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace System.Windows.Media
{
    public class Brush : DependencyObject
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }

        public override string ToString()
        {
            return Color.ToString();
        }
    }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        /// <summary>Reads "#AARRGGBB", "#RRGGBB" or a colour name.</summary>
        internal static Color Parse(string text)
        {
            text = text.Trim();
            if (!text.StartsWith("#"))
            {
                System.Drawing.Color named = System.Drawing.Color.FromName(text);
                if (!named.IsKnownColor)
                {
                    throw new FormatException("Unknown colour " + text);
                }
                return FromArgb(named.A, named.R, named.G, named.B);
            }
            uint value = uint.Parse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (text.Length == 7)
            {
                value |= 0xFF000000;
            }
            return FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public class ImageSource : DependencyObject
    {
    }
}

namespace System.Windows.Media.Imaging
{
    [Flags]
    public enum BitmapCreateOptions
    {
        None = 0,
        DelayCreation = 2,
        IgnoreImageCache = 8
    }

    public class BitmapSource : ImageSource
    {
    }

    /// <summary>
    /// Setting UriSource loads the image: an absolute URI is downloaded, a relative one is a
    /// resource of the application's assembly. ImageOpened or ImageFailed follows on the UI thread.
    /// </summary>
    public class BitmapImage : BitmapSource
    {
        private static readonly HttpClient Client = new HttpClient();
        private Uri _uriSource;

        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        /// <summary>
        /// Only stored: loading starts as soon as UriSource is set, and the default here is None,
        /// while Silverlight defaults to DelayCreation, which waits until the image is used.
        /// </summary>
        public BitmapCreateOptions CreateOptions { get; set; }

        /// <summary>Whether the last load failed.</summary>
        internal bool Failed { get; private set; }

        public Uri UriSource
        {
            get { return _uriSource; }
            set
            {
                _uriSource = value;
                Load(value);
            }
        }

        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;

        private void Load(Uri uri)
        {
            if (uri == null)
            {
                return;
            }
            if (!uri.IsAbsoluteUri)
            {
                Stream resource = Application.Current.GetType().Assembly.GetManifestResourceStream(uri.OriginalString.TrimStart('/'));
                Report(resource == null ? new FileNotFoundException("No image resource " + uri) : null);
                return;
            }
            Task.Run(async () =>
            {
                try
                {
                    using (HttpResponseMessage response = await Client.GetAsync(uri))
                    {
                        response.EnsureSuccessStatusCode();
                        // Any success status counts as opened: the body is never read or decoded,
                        // so a response that is not an image raises ImageOpened, where Silverlight
                        // raises ImageFailed.
                        Report(null);
                    }
                }
                catch (Exception ex)
                {
                    Report(ex);
                }
            });
        }

        private void Report(Exception error)
        {
            Dispatcher.BeginInvoke(() =>
            {
                Failed = error != null;
                if (error == null)
                {
                    ImageOpened?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
                }
                else
                {
                    ImageFailed?.Invoke(this, new ExceptionRoutedEventArgs(error) { OriginalSource = this });
                }
            });
        }

        public override string ToString()
        {
            return _uriSource == null ? "" : _uriSource.OriginalString;
        }
    }
}
