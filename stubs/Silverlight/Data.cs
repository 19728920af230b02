// Stand-in for the Silverlight 5 runtime: data binding.
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Controls;

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public enum BindingMode
    {
        OneWay,
        OneTime,
        TwoWay
    }

    public class PropertyPath
    {
        public PropertyPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class Binding
    {
        public Binding()
        {
        }

        public Binding(string path)
        {
            Path = new PropertyPath(path);
        }

        public PropertyPath Path { get; set; }
        public object Source { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public BindingMode Mode { get; set; }
    }

    /// <summary>
    /// Keeps one target property in step with its source: the dotted path is followed from the
    /// Source, or else from the inherited DataContext, and every object on the way that raises
    /// PropertyChanged makes the value be read again. TwoWay writes target changes back.
    /// </summary>
    public class BindingExpression
    {
        private readonly DependencyObject _target;
        private readonly DependencyProperty _property;
        private readonly Binding _binding;
        private readonly List<INotifyPropertyChanged> _watched = new List<INotifyPropertyChanged>();

        internal BindingExpression(DependencyObject target, DependencyProperty property, Binding binding)
        {
            _target = target;
            _property = property;
            _binding = binding;
        }

        private string[] Steps
        {
            get
            {
                string path = _binding.Path == null ? null : _binding.Path.Path;
                return string.IsNullOrEmpty(path) || path == "." ? new string[0] : path.Split('.');
            }
        }

        private static PropertyInfo Find(object owner, string name)
        {
            return owner.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
        }

        internal bool IsTwoWay
        {
            get { return _binding.Mode == BindingMode.TwoWay; }
        }

        internal void Detach()
        {
            foreach (var watched in _watched)
            {
                watched.PropertyChanged -= SourceChanged;
            }
            _watched.Clear();
        }

        internal void Refresh()
        {
            Detach();

            object value = _binding.Source ?? _target.InheritedDataContext;
            bool resolved = value != null;
            foreach (string step in Steps)
            {
                PropertyInfo property = value == null ? null : Find(value, step);
                if (property == null)
                {
                    resolved = false;
                    break;
                }
                Watch(value);
                value = property.GetValue(property.GetMethod.IsStatic ? null : value);
            }

            // A path that can't be followed gives the property's default, unconverted.
            if (!resolved)
            {
                value = _property.DefaultValue;
            }
            else if (_binding.Converter != null)
            {
                value = _binding.Converter.Convert(value, _property.PropertyType, _binding.ConverterParameter, CultureInfo.CurrentUICulture);
            }

            _target.SetValueCore(_property, value);
        }

        private void Watch(object source)
        {
            var notifier = source as INotifyPropertyChanged;
            if (notifier != null && _binding.Mode != BindingMode.OneTime)
            {
                notifier.PropertyChanged += SourceChanged;
                _watched.Add(notifier);
            }
        }

        private void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any PropertyChanged rereads the whole path, whatever property it names; Silverlight
            // updates the target only when the named property lies on the path or the name is
            // empty.
            Refresh();
        }

        internal void UpdateSource(object value)
        {
            string[] steps = Steps;
            if (steps.Length == 0)
            {
                return;
            }

            object owner = _binding.Source ?? _target.InheritedDataContext;
            for (int i = 0; i < steps.Length - 1 && owner != null; i++)
            {
                owner = Find(owner, steps[i])?.GetValue(owner);
            }
            PropertyInfo property = owner == null ? null : Find(owner, steps[steps.Length - 1]);
            if (property == null)
            {
                return;
            }

            try
            {
                if (_binding.Converter != null)
                {
                    value = _binding.Converter.ConvertBack(value, property.PropertyType, _binding.ConverterParameter, CultureInfo.CurrentUICulture);
                }
                property.SetValue(owner, value);
            }
            catch (Exception ex)
            {
                // A failed ConvertBack or setter is always reported through
                // BindingValidationError, or rethrown for a target that is not a FrameworkElement;
                // Silverlight raises that event only when the binding sets ValidatesOnExceptions
                // and NotifyOnValidationError, and otherwise raises no event.
                var element = _target as FrameworkElement;
                if (element == null)
                {
                    throw;
                }
                element.RaiseBindingValidationError(new ValidationErrorEventArgs(ex is TargetInvocationException ? ex.InnerException : ex));
            }
        }
    }
}
