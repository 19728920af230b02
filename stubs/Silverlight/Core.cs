// Stand-in for the Silverlight 5 runtime: dependency objects, the application and its resources.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;

namespace System.Windows
{
    public class DependencyProperty
    {
        internal string Name;
        internal Type PropertyType;
        internal object DefaultValue;

        internal static DependencyProperty Register(string name, Type propertyType, object defaultValue = null)
        {
            return new DependencyProperty { Name = name, PropertyType = propertyType, DefaultValue = defaultValue };
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();
        internal readonly Dictionary<DependencyProperty, BindingExpression> Bindings = new Dictionary<DependencyProperty, BindingExpression>();

        public Dispatcher Dispatcher
        {
            get { return Threading.Dispatcher.Main; }
        }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return _values.TryGetValue(dp, out value) ? value : dp.DefaultValue;
        }

        /// <summary>A local value replaces a one-way binding; a two-way binding passes it on.</summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            // No thread check is made here or in GetValue, unlike Silverlight, which throws
            // UnauthorizedAccessException when a dependency object is touched off the UI thread.
            BindingExpression binding;
            if (Bindings.TryGetValue(dp, out binding) && !binding.IsTwoWay)
            {
                Bindings.Remove(dp);
                binding.Detach();
                binding = null;
            }
            if (SetValueCore(dp, value) && binding != null)
            {
                binding.UpdateSource(value);
            }
        }

        /// <summary>Stores the value; true when it differs from the one before.</summary>
        internal bool SetValueCore(DependencyProperty dp, object value)
        {
            object old = GetValue(dp);
            _values[dp] = value;
            if (Equals(old, value))
            {
                return false;
            }
            OnValueChanged(dp, old, value);
            return true;
        }

        internal virtual void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            // Only the elements that react to a change override this.
        }

        /// <summary>The data context that bindings without a Source read from.</summary>
        internal virtual object InheritedDataContext
        {
            get { return null; }
        }

        internal BindingExpression SetBindingCore(DependencyProperty dp, Binding binding)
        {
            var expression = new BindingExpression(this, dp, binding);
            Bindings[dp] = expression;
            expression.Refresh();
            return expression;
        }
    }

    public class Deployment : DependencyObject
    {
        public static Deployment Current { get; } = new Deployment();
    }

    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class StartupEventArgs : EventArgs
    {
        internal StartupEventArgs(IDictionary<string, string> initParams)
        {
            InitParams = initParams;
        }

        public IDictionary<string, string> InitParams { get; private set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        private UIElement _rootVisual;

        public Application()
        {
            Current = this;
            Resources = new ResourceDictionary();
            Host = new SilverlightHost();
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; set; }

        public SilverlightHost Host { get; private set; }

        /// <summary>Showing the root visual lets its frames make their first navigation.</summary>
        public UIElement RootVisual
        {
            get { return _rootVisual; }
            set
            {
                _rootVisual = value;
                Controls.Frame.NavigateInitial(value);
            }
        }

        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Markup.XamlLoader.LoadComponent(component, resourceLocator);
        }

        internal void RaiseStartup(IDictionary<string, string> initParams)
        {
            Startup?.Invoke(this, new StartupEventArgs(initParams));
        }

        internal void RaiseExit()
        {
            Exit?.Invoke(this, EventArgs.Empty);
        }

        internal bool RaiseUnhandledException(Exception error)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(error, false);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class ResourceDictionary : DependencyObject, IEnumerable<KeyValuePair<object, object>>
    {
        private readonly Dictionary<object, object> _items = new Dictionary<object, object>();

        /// <summary>Throws for a key that is already present.</summary>
        public void Add(object key, object value)
        {
            _items.Add(key, value);
        }

        public bool Contains(object key)
        {
            return _items.ContainsKey(key);
        }

        /// <summary>A missing key reads as null.</summary>
        public object this[object key]
        {
            get
            {
                object value;
                return _items.TryGetValue(key, out value) ? value : null;
            }
            set { _items[key] = value; }
        }

        public IEnumerator<KeyValuePair<object, object>> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class Style
    {
        public Type TargetType { get; set; }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button)
        {
            return Browser.HtmlPage.Host.ShowMessage(messageText, caption, button);
        }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        internal ExceptionRoutedEventArgs(Exception error)
        {
            ErrorException = error;
        }

        public Exception ErrorException { get; private set; }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Uri Source { get; internal set; }
    }
}

namespace System.Windows.Threading
{
    using System.Collections.Concurrent;
    using System.Threading;

    /// <summary>The UI thread's queue. Work from any thread runs on it in order.</summary>
    public class Dispatcher
    {
        internal static readonly Dispatcher Main = new Dispatcher();
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private Thread _thread;

        /// <summary>
        /// Returns nothing in this stub, unlike Silverlight, where BeginInvoke returns a
        /// DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            _queue.Add(a);
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == _thread;
        }

        /// <summary>Runs the queue on the calling thread, which becomes the UI thread.</summary>
        internal void Run()
        {
            _thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            foreach (Action item in _queue.GetConsumingEnumerable())
            {
                try
                {
                    item();
                }
                catch (Exception ex)
                {
                    Application.Current?.RaiseUnhandledException(ex);
                }
            }
        }
    }

    public class DispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly Dispatcher _dispatcher;

        public DispatcherSynchronizationContext(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _dispatcher.BeginInvoke(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (_dispatcher.CheckAccess())
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                _dispatcher.BeginInvoke(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }

    /// <summary>Ticks on the UI thread every Interval while enabled.</summary>
    public class DispatcherTimer
    {
        private Timer _timer;
        private int _generation;
        private TimeSpan _interval;

        public TimeSpan Interval
        {
            get { return _interval; }
            set
            {
                _interval = value;
                if (IsEnabled)
                {
                    Stop();
                    Start();
                }
            }
        }

        public bool IsEnabled { get; private set; }

        public event EventHandler Tick;

        public void Start()
        {
            if (IsEnabled)
            {
                return;
            }
            IsEnabled = true;
            int generation = ++_generation;
            long period = Math.Max(1, (long)_interval.TotalMilliseconds);
            _timer = new Timer(_ => Dispatcher.Main.BeginInvoke(() =>
            {
                if (IsEnabled && generation == _generation)
                {
                    Tick?.Invoke(this, EventArgs.Empty);
                }
            }), null, period, period);
        }

        public void Stop()
        {
            IsEnabled = false;
            _generation++;
            _timer?.Dispose();
            _timer = null;
        }
    }
}

namespace System.Windows.Ink
{
    /// <summary>Ink is not used; the type keeps the namespace that files import.</summary>
    public sealed class Stroke
    {
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>Animation is not used; the type keeps the namespace that files import.</summary>
    public sealed class Storyboard
    {
    }
}

namespace System.Windows.Documents
{
    /// <summary>Documents are not used; the type keeps the namespace that files import.</summary>
    public sealed class Run
    {
    }
}
