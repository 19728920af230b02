// Stand-in for the Silverlight 5 runtime: the XAML reader behind Application.LoadComponent and
// XamlReader.Load.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public static class XamlReader
    {
        public static object Load(string xaml)
        {
            return new XamlLoader(null, null).Create(XElement.Parse(xaml));
        }
    }

    /// <summary>
    /// Builds objects from XAML: types from the presentation namespace or "clr-namespace:",
    /// attributes converted from text, events bound to the x:Class instance, x:Name, x:Key,
    /// property elements, content properties, text content, {StaticResource} and {Binding}.
    /// </summary>
    internal sealed class XamlLoader
    {
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string Component = ";component/";

        private static readonly string[] PresentationNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Shapes",
            "System.Windows.Media", "System.Windows.Media.Imaging", "System.Windows.Navigation", "System.Windows.Data"
        };

        private readonly object _component;
        private readonly Assembly _assembly;
        private readonly Dictionary<string, object> _names = new Dictionary<string, object>();
        private ResourceDictionary _rootResources;

        internal XamlLoader(object component, Assembly assembly)
        {
            _component = component;
            _assembly = assembly;
        }

        internal static void LoadComponent(object component, Uri locator)
        {
            Assembly assembly;
            XElement root = ReadResource(locator, out assembly);
            var loader = new XamlLoader(component, assembly);
            loader.Fill(component, root);
            var element = component as FrameworkElement;
            if (element != null)
            {
                element.NameScope = loader._names;
            }
        }

        /// <summary>Creates the x:Class of the XAML resource that the URI names.</summary>
        internal static object CreateFromComponent(Uri locator)
        {
            Assembly assembly;
            XElement root = ReadResource(locator, out assembly);
            string className = (string)root.Attribute(XName.Get("Class", XamlNamespace));
            try
            {
                return Activator.CreateInstance(assembly.GetType(className, true));
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private static XElement ReadResource(Uri locator, out Assembly assembly)
        {
            string path = locator.OriginalString.TrimStart('/');
            int split = path.IndexOf(Component, StringComparison.Ordinal);
            assembly = Application.Current.GetType().Assembly;
            if (split >= 0)
            {
                string name = path.Substring(0, split);
                assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.Load(name);
                path = path.Substring(split + Component.Length);
            }
            using (Stream stream = assembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("No XAML resource " + locator);
                }
                return XElement.Load(stream);
            }
        }

        internal object Create(XElement element)
        {
            Type type = ResolveType(element.Name);
            bool plain = !element.HasElements && !element.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name.Namespace != XamlNamespace);
            if (plain && (type.IsValueType || type == typeof(string)) && !string.IsNullOrWhiteSpace(element.Value))
            {
                return Convert(element.Value, type);
            }
            object instance = Activator.CreateInstance(type);
            if (_rootResources == null)
            {
                _rootResources = instance as ResourceDictionary;
            }
            Fill(instance, element);
            return instance;
        }

        private void Fill(object instance, XElement element)
        {
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string name = attribute.Name.LocalName;
                if (attribute.Name.Namespace == XamlNamespace || name == "Name")
                {
                    if (name == "Name")
                    {
                        // A repeated name overwrites the earlier entry; Silverlight reports a
                        // duplicate name in one namescope as a parse error.
                        _names[attribute.Value] = instance;
                        var named = instance as FrameworkElement;
                        if (named != null)
                        {
                            named.Name = attribute.Value;
                        }
                    }
                }
                else if (name.Contains('.'))
                {
                    SetAttached(instance, name, attribute.Value);
                }
                else
                {
                    SetMember(instance, name, attribute.Value);
                }
            }

            string contentName = instance.GetType().GetCustomAttribute<ContentPropertyAttribute>(true)?.Name;
            if (!element.HasElements && !string.IsNullOrWhiteSpace(element.Value) && contentName != null)
            {
                SetMember(instance, contentName, element.Value.Trim());
            }

            foreach (XElement child in element.Elements())
            {
                string localName = child.Name.LocalName;
                if (localName.Contains('.'))
                {
                    PropertyInfo property = FindProperty(instance.GetType(), localName.Substring(localName.IndexOf('.') + 1));
                    foreach (XElement item in child.Elements())
                    {
                        Add(instance, property, Create(item), item);
                    }
                }
                else if (instance is ResourceDictionary)
                {
                    Add(instance, null, Create(child), child);
                }
                else
                {
                    Add(instance, FindProperty(instance.GetType(), contentName), Create(child), child);
                }
            }
        }

        /// <summary>Adds to a dictionary or list property, or else sets the property.</summary>
        private static void Add(object instance, PropertyInfo property, object value, XElement element)
        {
            object current = property == null ? instance : property.GetValue(instance);
            var dictionary = current as ResourceDictionary;
            var list = current as IList;
            if (dictionary != null && !(value is ResourceDictionary))
            {
                dictionary.Add((string)element.Attribute(XName.Get("Key", XamlNamespace)), value);
            }
            else if (list != null && !property.PropertyType.IsInstanceOfType(value))
            {
                list.Add(value);
            }
            else
            {
                property.SetValue(instance, value);
            }
        }

        private static PropertyInfo FindProperty(Type type, string name)
        {
            return name == null ? null : type.GetProperties().FirstOrDefault(p => p.Name == name);
        }

        private static DependencyProperty FindDependencyProperty(Type type, string name)
        {
            FieldInfo field = type.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            return field == null ? null : (DependencyProperty)field.GetValue(null);
        }

        private void SetMember(object instance, string name, string text)
        {
            Type type = instance.GetType();
            EventInfo handlerEvent = type.GetEvent(name);
            if (handlerEvent != null)
            {
                MethodInfo method = _component.GetType().GetMethod(text, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                handlerEvent.AddEventHandler(instance, Delegate.CreateDelegate(handlerEvent.EventHandlerType, _component, method));
                return;
            }

            // Properties that the stand-in does not hold, such as layout, are read and ignored.
            PropertyInfo property = FindProperty(type, name);
            // Silverlight instead fails to parse an attribute that names no property or event of
            // the type.
            if (property == null)
            {
                return;
            }
            if (text.StartsWith("{"))
            {
                object value = Evaluate(text);
                var binding = value as Binding;
                if (binding != null && property.PropertyType != typeof(Binding))
                {
                    ((DependencyObject)instance).SetBindingCore(FindDependencyProperty(type, name), binding);
                    return;
                }
                property.SetValue(instance, value);
                return;
            }
            property.SetValue(instance, Convert(text, property.PropertyType));
        }

        private void SetAttached(object instance, string name, string text)
        {
            int dot = name.IndexOf('.');
            DependencyProperty property = FindDependencyProperty(ResolveType(XName.Get(name.Substring(0, dot), Presentation)), name.Substring(dot + 1));
            var target = instance as DependencyObject;
            // An unknown attached property, or a target that is not a DependencyObject, is skipped
            // silently, where Silverlight fails to parse.
            if (property == null || target == null)
            {
                return;
            }
            object value = text.StartsWith("{") ? Evaluate(text) : Convert(text, property.PropertyType);
            var binding = value as Binding;
            if (binding != null)
            {
                target.SetBindingCore(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }

        /// <summary>Evaluates {StaticResource key}, {Binding ...} and {x:Null}.</summary>
        private object Evaluate(string text)
        {
            string inner = text.Substring(1, text.Length - 2).Trim();
            int space = inner.IndexOf(' ');
            string kind = space < 0 ? inner : inner.Substring(0, space);
            List<string> arguments = SplitArguments(space < 0 ? "" : inner.Substring(space + 1));
            switch (kind)
            {
                case "StaticResource":
                    string key = arguments[0];
                    // Only the first ResourceDictionary element this loader created is searched,
                    // and then the application's resources; Silverlight also looks in the
                    // Resources of each enclosing element.
                    object resource = (_rootResources != null && _rootResources.Contains(key)) ? _rootResources[key] : Application.Current?.Resources[key];
                    if (resource == null)
                    {
                        throw new InvalidOperationException("No resource " + key);
                    }
                    return resource;
                case "Binding":
                    var binding = new Binding();
                    foreach (string argument in arguments)
                    {
                        int equals = argument.IndexOf('=');
                        if (equals < 0 || argument.StartsWith("{"))
                        {
                            binding.Path = new PropertyPath(argument);
                            continue;
                        }
                        string valueText = argument.Substring(equals + 1).Trim();
                        object value = valueText.StartsWith("{") ? Evaluate(valueText) : valueText;
                        // Other named arguments, such as ElementName, StringFormat or
                        // FallbackValue, which Silverlight's Binding accepts, are dropped without
                        // error.
                        switch (argument.Substring(0, equals).Trim())
                        {
                            case "Path": binding.Path = new PropertyPath(valueText); break;
                            case "Source": binding.Source = value; break;
                            case "Converter": binding.Converter = (IValueConverter)value; break;
                            case "ConverterParameter": binding.ConverterParameter = value; break;
                            case "Mode": binding.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), valueText); break;
                        }
                    }
                    return binding;
                case "x:Null":
                    return null;
                default:
                    // Silverlight also supports TemplateBinding and RelativeSource, which throw
                    // here.
                    throw new NotSupportedException("Markup extension " + kind);
            }
        }

        private static List<string> SplitArguments(string text)
        {
            var result = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || (text[i] == ',' && depth == 0))
                {
                    string part = text.Substring(start, i - start).Trim();
                    if (part.Length > 0)
                    {
                        result.Add(part);
                    }
                    start = i + 1;
                }
                else if (text[i] == '{')
                {
                    depth++;
                }
                else if (text[i] == '}')
                {
                    depth--;
                }
            }
            return result;
        }

        private static Uri MakeUri(string text)
        {
            return new Uri(text, text.Contains("://") ? UriKind.Absolute : UriKind.Relative);
        }

        private object Convert(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(object) || type == typeof(string))
            {
                return text;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(Uri))
            {
                return MakeUri(text);
            }
            if (type == typeof(GridLength))
            {
                if (text == "Auto")
                {
                    return GridLength.Auto;
                }
                return text.EndsWith("*")
                    ? new GridLength(text == "*" ? 1 : double.Parse(text.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star)
                    : new GridLength(double.Parse(text, CultureInfo.InvariantCulture));
            }
            if (type == typeof(Color))
            {
                return Color.Parse(text);
            }
            if (typeof(Brush).IsAssignableFrom(type))
            {
                return new SolidColorBrush(Color.Parse(text));
            }
            if (type == typeof(ImageSource))
            {
                return new BitmapImage(MakeUri(text));
            }
            if (type == typeof(Type))
            {
                return ResolveType(XName.Get(text, Presentation));
            }
            // Types with no case above, such as Thickness or Point, reach Convert.ChangeType,
            // which throws for a type that does not implement IConvertible; Silverlight converts
            // these from text.
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private Type ResolveType(XName name)
        {
            string ns = name.NamespaceName;
            IEnumerable<string> candidates;
            IEnumerable<Assembly> assemblies;
            if (ns.StartsWith("clr-namespace:"))
            {
                string[] parts = ns.Substring("clr-namespace:".Length).Split(';');
                candidates = new[] { parts[0] };
                // The assembly named after the semicolon is ignored: all loaded assemblies are
                // searched, after the component's references are loaded, so an equally named type
                // in another assembly may be found first; Silverlight looks only in the named
                // assembly, or in a default one when none is named.
                assemblies = SearchedAssemblies();
            }
            else
            {
                // Every namespace that is not clr-namespace, whatever its URI, is treated as the
                // presentation namespace here; Silverlight maps other URIs, such as those of its
                // SDK libraries, through XmlnsDefinitionAttribute.
                candidates = PresentationNamespaces;
                assemblies = new[] { typeof(UIElement).Assembly };
            }
            foreach (Assembly assembly in assemblies)
            {
                foreach (string candidate in candidates)
                {
                    Type type = assembly.GetType(candidate + "." + name.LocalName);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            throw new InvalidOperationException("Unknown XAML type " + name);
        }

        /// <summary>The loaded assemblies, with those that the component's assembly references.</summary>
        private IEnumerable<Assembly> SearchedAssemblies()
        {
            Assembly owner = _assembly ?? Application.Current?.GetType().Assembly;
            if (owner != null)
            {
                foreach (AssemblyName reference in owner.GetReferencedAssemblies())
                {
                    Assembly.Load(reference);
                }
            }
            return AppDomain.CurrentDomain.GetAssemblies();
        }
    }
}
