// Stand-in for the Silverlight 5 runtime: the element tree and the controls that the pages use.
// Nothing is drawn; elements hold the properties that the code and the XAML set.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows
{
    public class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty = DependencyProperty.Register("Visibility", typeof(Visibility), Visibility.Visible);

        public Visibility Visibility
        {
            get { return (Visibility)GetValue(VisibilityProperty); }
            set { SetValue(VisibilityProperty, value); }
        }

        public event KeyEventHandler KeyDown;

        /// <summary>Raises KeyDown here and on each parent in turn until one handles it.</summary>
        internal void RaiseKeyDown(KeyEventArgs e)
        {
            for (UIElement element = this; element != null && !e.Handled; element = (element as FrameworkElement)?.Parent as UIElement)
            {
                element.KeyDown?.Invoke(element, e);
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty TagProperty = DependencyProperty.Register("Tag", typeof(object));
        public static readonly DependencyProperty DataContextProperty = DependencyProperty.Register("DataContext", typeof(object));

        /// <summary>Names registered by the XAML reader for the tree that this element roots.</summary>
        internal Dictionary<string, object> NameScope;

        public string Name { get; set; }

        public Style Style { get; set; }

        public object Tag
        {
            get { return GetValue(TagProperty); }
            set { SetValue(TagProperty, value); }
        }

        /// <summary>A local value, else the parent's.</summary>
        public object DataContext
        {
            get { return GetValue(DataContextProperty) ?? (Parent as FrameworkElement)?.DataContext; }
            set { SetValue(DataContextProperty, value); }
        }

        public DependencyObject Parent { get; private set; }

        internal override object InheritedDataContext
        {
            get { return DataContext; }
        }

        internal virtual IEnumerable<object> LogicalChildren
        {
            get { return Enumerable.Empty<object>(); }
        }

        public event EventHandler<Controls.ValidationErrorEventArgs> BindingValidationError;

        public object FindName(string name)
        {
            for (FrameworkElement element = this; element != null; element = element.Parent as FrameworkElement)
            {
                object found;
                if (element.NameScope != null && element.NameScope.TryGetValue(name, out found))
                {
                    return found;
                }
            }
            return null;
        }

        public BindingExpression SetBinding(DependencyProperty dp, Binding binding)
        {
            return SetBindingCore(dp, binding);
        }

        internal void RaiseBindingValidationError(Controls.ValidationErrorEventArgs e)
        {
            for (FrameworkElement element = this; element != null; element = element.Parent as FrameworkElement)
            {
                element.BindingValidationError?.Invoke(element, e);
            }
        }

        internal override void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            if (dp == DataContextProperty)
            {
                RefreshTree(this);
            }
        }

        /// <summary>Links a child into the tree, or out of it, and lets its bindings see the new context.</summary>
        internal void Adopt(object oldChild, object newChild)
        {
            var old = oldChild as FrameworkElement;
            if (old != null && old.Parent == this)
            {
                old.Parent = null;
            }
            var child = newChild as FrameworkElement;
            if (child != null)
            {
                child.Parent = this;
                RefreshTree(child);
            }
        }

        private static void RefreshTree(object node)
        {
            var dependencyObject = node as DependencyObject;
            if (dependencyObject == null)
            {
                return;
            }
            foreach (var binding in dependencyObject.Bindings.Values.ToList())
            {
                binding.Refresh();
            }
            var element = node as FrameworkElement;
            if (element != null)
            {
                foreach (object child in element.LogicalChildren.ToList())
                {
                    RefreshTree(child);
                }
            }
        }
    }
}

namespace System.Windows.Controls
{
    public class ValidationErrorEventArgs : RoutedEventArgs
    {
        internal ValidationErrorEventArgs(Exception error)
        {
            Error = error;
        }

        /// <summary>
        /// Error here holds the exception itself, unlike Silverlight, where it is a ValidationError
        /// whose Exception property carries it. This stub's class also has no Action to tell
        /// whether an error was added or removed.
        /// </summary>
        public Exception Error { get; private set; }
    }

    public class Control : FrameworkElement
    {
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), true);
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush));

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        private object _content;

        public object Content
        {
            get { return _content; }
            set
            {
                object old = _content;
                _content = value;
                Adopt(old, value);
            }
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return _content == null ? Enumerable.Empty<object>() : new[] { _content }; }
        }
    }

    public class UserControl : ContentControl
    {
    }

    public class ScrollViewer : ContentControl
    {
    }

    /// <summary>Toolkit control that overlays its content while busy; nothing sets it busy here.</summary>
    public class BusyIndicator : ContentControl
    {
    }

    public class Page : UserControl
    {
        public string Title { get; set; }

        protected virtual void OnNavigatedTo(Navigation.NavigationEventArgs e)
        {
            // A page that needs to react overrides this.
        }

        internal void NavigatedTo(Navigation.NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }
    }

    /// <summary>SDK dialog. The windows that are open are listed for the host to show.</summary>
    public class ChildWindow : ContentControl
    {
        internal static readonly List<ChildWindow> OpenWindows = new List<ChildWindow>();
        private bool? _dialogResult;

        public object Title { get; set; }

        /// <summary>Setting a result closes the window.</summary>
        public bool? DialogResult
        {
            get { return _dialogResult; }
            set
            {
                _dialogResult = value;
                Close();
            }
        }

        public event EventHandler Closed;

        public void Show()
        {
            if (!OpenWindows.Contains(this))
            {
                _dialogResult = null;
                OpenWindows.Add(this);
            }
        }

        public void Close()
        {
            if (OpenWindows.Remove(this))
            {
                Closed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; private set; }

        public Brush Background { get; set; }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return Children; }
        }
    }

    public class UIElementCollection : Collection<UIElement>
    {
        private readonly FrameworkElement _owner;

        internal UIElementCollection(FrameworkElement owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Only Add, Insert and Remove pass through these overrides. Clear and replacement by index
        /// leave the old children's Parent set and their bindings unrefreshed. A child that already
        /// has a parent is moved without complaint. Silverlight instead unlinks cleared children
        /// and throws for an element that is already another element's child.
        /// </summary>
        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            _owner.Adopt(null, item);
        }

        protected override void RemoveItem(int index)
        {
            UIElement item = this[index];
            base.RemoveItem(index);
            _owner.Adopt(item, null);
        }
    }

    public class StackPanel : Panel
    {
    }

    public enum GridUnitType
    {
        Auto,
        Pixel,
        Star
    }

    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel)
        {
        }

        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }

        public static GridLength Auto
        {
            get { return new GridLength(1, GridUnitType.Auto); }
        }
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; }
    }

    public class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; }
    }

    public class Grid : Panel
    {
        public Collection<RowDefinition> RowDefinitions { get; } = new Collection<RowDefinition>();
        public Collection<ColumnDefinition> ColumnDefinitions { get; } = new Collection<ColumnDefinition>();
    }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        private UIElement _child;

        public UIElement Child
        {
            get { return _child; }
            set
            {
                UIElement old = _child;
                _child = value;
                Adopt(old, value);
            }
        }

        public Brush Background { get; set; }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return _child == null ? Enumerable.Empty<object>() : new object[] { _child }; }
        }
    }

    [ContentProperty("Text")]
    public class TextBlock : FrameworkElement
    {
        /// <summary>
        /// Unset, Text reads as null in this stub, unlike Silverlight, where a TextBlock's Text
        /// defaults to an empty string.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
    }

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), "");

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
    }

    public class PasswordBox : Control
    {
        public string Password { get; set; } = "";
    }

    public class Image : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source", typeof(ImageSource));

        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }
    }

    public static class ToolTipService
    {
        public static readonly DependencyProperty ToolTipProperty = DependencyProperty.Register("ToolTip", typeof(object));

        public static object GetToolTip(DependencyObject element)
        {
            return element.GetValue(ToolTipProperty);
        }

        public static void SetToolTip(DependencyObject element, object value)
        {
            element.SetValue(ToolTipProperty, value);
        }
    }

    public class Button : ButtonBase
    {
    }

    public class CheckBox : ToggleButton
    {
    }

    /// <summary>Checking one clears the others of its group in the same panel.</summary>
    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        internal override void OnClick()
        {
            IsChecked = true;
            RaiseClick();
        }

        internal override void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            base.OnValueChanged(dp, oldValue, newValue);
            // Only RadioButtons among the same Panel's Children are cleared, even when GroupName
            // is set, and one whose parent is not a Panel clears none. In Silverlight a named
            // group spans the whole visual tree, and an unnamed group is the parent's children.
            var panel = Parent as Panel;
            if (dp == IsCheckedProperty && true.Equals(newValue) && panel != null)
            {
                foreach (RadioButton other in panel.Children.OfType<RadioButton>().Where(r => r != this && r.GroupName == GroupName))
                {
                    other.IsChecked = false;
                }
            }
        }
    }

    /// <summary>SDK grid: one row of cells per item, kept in step with the item collection.</summary>
    public class DataGrid : Control
    {
        private IEnumerable _itemsSource;
        private readonly List<StackPanel> _rows = new List<StackPanel>();

        /// <summary>
        /// Stored and never read, and false unless set. This stub builds cells only from the bound
        /// columns in Columns, unlike the SDK grid, whose default is true and which then generates
        /// a column for each item property.
        /// </summary>
        public bool AutoGenerateColumns { get; set; }

        public ObservableCollection<DataGridColumn> Columns { get; } = new ObservableCollection<DataGridColumn>();

        public IEnumerable ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                var old = _itemsSource as INotifyCollectionChanged;
                if (old != null)
                {
                    old.CollectionChanged -= ItemsChanged;
                }
                _itemsSource = value;
                var changing = value as INotifyCollectionChanged;
                if (changing != null)
                {
                    changing.CollectionChanged += ItemsChanged;
                }
                BuildRows();
            }
        }

        internal override IEnumerable<object> LogicalChildren
        {
            get { return _rows; }
        }

        private void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            BuildRows();
        }

        /// <summary>
        /// Rows are rebuilt only when ItemsSource is set or the collection reports a change, so
        /// columns added later get no cells until then. The SDK grid shows a newly added column at
        /// once.
        /// </summary>
        private void BuildRows()
        {
            foreach (var row in _rows)
            {
                Adopt(row, null);
            }
            _rows.Clear();
            if (_itemsSource == null)
            {
                return;
            }
            foreach (object item in _itemsSource)
            {
                var row = new StackPanel { DataContext = item };
                foreach (DataGridBoundColumn column in Columns.OfType<DataGridBoundColumn>())
                {
                    row.Children.Add(column.CreateCell());
                }
                _rows.Add(row);
                Adopt(null, row);
            }
        }
    }

    public class DataGridColumn : DependencyObject
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(object));

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }
    }

    public abstract class DataGridBoundColumn : DataGridColumn
    {
        public Binding Binding { get; set; }

        internal abstract FrameworkElement CreateCell();
    }

    public class DataGridTextColumn : DataGridBoundColumn
    {
        internal override FrameworkElement CreateCell()
        {
            var cell = new TextBlock();
            cell.SetBinding(TextBlock.TextProperty, Binding);
            return cell;
        }
    }

    public class DataGridCheckBoxColumn : DataGridBoundColumn
    {
        internal override FrameworkElement CreateCell()
        {
            var cell = new CheckBox();
            cell.SetBinding(ToggleButton.IsCheckedProperty, Binding);
            return cell;
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>What a click of the user does.</summary>
        internal virtual void OnClick()
        {
            RaiseClick();
        }

        internal void RaiseClick()
        {
            Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public class ToggleButton : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool?), false);

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        /// <summary>
        /// A null IsChecked turns true here and true turns false, with no three-state cycle.
        /// Silverlight's toggle turns null into false and, with IsThreeState, true into null. No
        /// Checked or Unchecked events are raised either.
        /// </summary>
        internal override void OnClick()
        {
            IsChecked = IsChecked != true;
            RaiseClick();
        }
    }
}

namespace System.Windows.Shapes
{
    public class Rectangle : FrameworkElement
    {
        public Brush Fill { get; set; }
    }
}

namespace System.Windows.Input
{
    public enum Key
    {
        None,
        Enter,
        Escape,
        Tab,
        Space
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        internal KeyEventArgs(Key key)
        {
            Key = key;
        }

        public Key Key { get; private set; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
}
