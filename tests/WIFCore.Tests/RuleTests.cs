/*
 * Tests the project's converters, view models and helpers in this process instead of through the
 * Browser. A Lazy runs once per process: it starts Dispatcher.Main on a background thread, creates
 * App with a scheme and server address, and loads a list with one extension, Foo. Every test's
 * constructor forces it, so this shared static state exists before any test runs. Work that has to
 * run on the UI thread goes through OnUiThread, which blocks until the action has finished.
 * Eventually polls for effects that arrive later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NationalInstruments.WIFCore;
using NationalInstruments.WIFCore.Converters;
using NationalInstruments.WIFCore.Utilities;
using NationalInstruments.WIFCore.ViewModels;
using Xunit;

namespace WIFCore.Tests
{
    /// <summary>The rules that the jobs rest on, through the project's classes in this process.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Lazy's default mode runs the factory only once even if tests construct instances at the
        /// same time.
        /// </summary>
        private static readonly Lazy<bool> Started = new Lazy<bool>(() =>
        {
            // A background thread does not keep the test process alive after the tests end.
            new Thread(() => Dispatcher.Main.Run()) { IsBackground = true }.Start();
            ExtensionsExtension foo = Extension("Foo");
            OnUiThread(() =>
            {
                new App();
                App.HttpScheme = "http://";
                App.ServerIP = "device.test";
                // After this, FindExtension finds Foo as well as the Home and Extensions entries
                // used below.
                ExtensionsViewModel.InitExtensionsList(new Extensions { Extension = new[] { foo } });
            });
            return true;
        });

        public RuleTests()
        {
            // xunit creates a new instance for each test, so every test passes through this start.
            Assert.True(Started.Value);
        }

        /// <summary>
        /// Builds a list entry whose Directory is the name and whose control value is the name
        /// padded with spaces.
        /// </summary>
        private static ExtensionsExtension Extension(string name)
        {
            return new ExtensionsExtension
            {
                Directory = name,
                Control = new ExtensionsExtensionControl { Value = " " + name + " ", ControlPath = name + ".dll", EntryPoint = "Views/Page.xaml" },
                Icon = "Icon.png",
                Help = "Help/index.htm",
                ACL = new ExtensionsExtensionACL { RequiredPermissions = new string[0] },
            };
        }

        private static void OnUiThread(Action action)
        {
            using (var done = new ManualResetEventSlim())
            {
                // finally signals completion even if the action throws, so the wait below does not
                // run into its timeout.
                Dispatcher.Main.BeginInvoke(() => { try { action(); } finally { done.Set(); } });
                Assert.True(done.Wait(10000));
            }
        }

        private static void Eventually(Func<bool> condition)
        {
            // Checks every 50 ms for up to 5 seconds. The final assert checks once more, so a
            // condition that becomes true at the deadline still passes.
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        [Fact]
        public void ExtensionUrlConverterMapsBothWays()
        {
            var converter = new ExtensionsVMURLConverter();
            ExtensionsViewModel foo = ExtensionsViewModel.FindExtension("Foo");
            ExtensionsViewModel home = ExtensionsViewModel.FindExtension("Home");
            ExtensionsViewModel extensions = ExtensionsViewModel.FindExtension("Extensions");

            // An extension maps to its Directory plus EntryPoint as a component path. Home maps to
            // "Home", or to the core page when the parameter is true.
            Assert.Equal("/Foo;component/Views/Page.xaml", converter.Convert(foo, typeof(string), null, null));
            Assert.Equal("Home", converter.Convert(home, typeof(string), null, null));
            Assert.Equal("/Views/WIFCorePage.xaml", converter.Convert(home, typeof(string), true, null));
            Assert.Equal("Extensions", converter.Convert(extensions, typeof(string), true, null));

            Assert.Same(foo, converter.ConvertBack("/Foo;component/Views/Page.xaml", typeof(ExtensionsViewModel), false, null));
            // An empty path converts back to Home, and a path of no known extension converts back
            // to null.
            Assert.Same(home, converter.ConvertBack("", typeof(ExtensionsViewModel), false, null));
            Assert.Same(extensions, converter.ConvertBack("Extensions", typeof(ExtensionsViewModel), true, null));
            Assert.Null(converter.ConvertBack("/Other;component/Views/Page.xaml", typeof(ExtensionsViewModel), false, null));
        }

        [Fact]
        public void VisibilityAndPermissionConvertersFormatTheirValues()
        {
            var visibility = new BoolToVisibilityConverter();
            Assert.Equal(Visibility.Visible, visibility.Convert(true, typeof(Visibility), null, null));
            Assert.Equal(Visibility.Collapsed, visibility.Convert(false, typeof(Visibility), null, null));

            var permissions = new PermissionsToStringConverter();
            // Permissions are joined with commas and no spaces; null gives an empty string.
            Assert.Equal("Reboot,ManageExtensions", permissions.Convert(new[] { "Reboot", "ManageExtensions" }, typeof(string), null, null));
            Assert.Equal("", permissions.Convert(null, typeof(string), null, null));
        }

        [Fact]
        public void ProcessSerializerRunsItemsInOrderOneAtATimeUntilStop()
        {
            var ran = new List<string>();
            ProcessSerializer serializer = null;
            // The serializer is created on the UI thread; the items are queued from the test
            // thread.
            OnUiThread(() => serializer = new ProcessSerializer());
            foreach (string name in new[] { "first", "second" })
            {
                // Each action locks the list because it may run on another thread while the test
                // reads it.
                serializer.Enqueue(new ProcessSerializer.QElement { op = "process", action = () => { lock (ran) ran.Add(name); } });
            }
            serializer.Enqueue(new ProcessSerializer.QElement { op = "stop" });
            serializer.Enqueue(new ProcessSerializer.QElement { op = "process", action = () => { lock (ran) ran.Add("after stop"); } });

            // Only "first" runs until it is confirmed; the 700 ms sleep shows that "second" does
            // not start on its own.
            Eventually(() => ran.Count == 1);
            Thread.Sleep(700);
            Assert.Equal(new[] { "first" }, ran);
            serializer.ItemProcessed();
            Eventually(() => ran.Count == 2);
            // Confirming "second" reaches the stop item, so "after stop" never runs: the list ends
            // as first, second.
            serializer.ItemProcessed();
            Thread.Sleep(700);
            Assert.Equal(new[] { "first", "second" }, ran);
        }

        [Fact]
        public void ExtensionHandlerKeepsOneButtonPerExtension()
        {
            var handler = new UIExtensionHandler();
            ExtensionsViewModel foo = ExtensionsViewModel.FindExtension("Foo");
            RadioButton first = new RadioButton(), second = new RadioButton();
            handler.Add(foo, first);
            // A second Add for the same extension keeps the first button.
            handler.Add(foo, second);
            Assert.Same(first, handler.GetButton(foo));
            Assert.Null(handler.GetButton(ExtensionsViewModel.FindExtension("Home")));
            handler.Remove(foo);
            Assert.Null(handler.GetButton(foo));
        }

        [Fact]
        public void DeviceInfoTellsDesktopFromDeviceAndNotifiesChanges()
        {
            // Both "0" and an empty DeviceCode mean a desktop.
            Assert.True(new DeviceInfoViewModel(new DeviceInfo { DeviceCode = "0" }).IsDesktop);
            Assert.True(new DeviceInfoViewModel(new DeviceInfo { DeviceCode = "" }).IsDesktop);
            var device = new DeviceInfoViewModel("host", "comment", "model", "class", "serial", "7A3F", "Running");
            Assert.True(device.IsDevice);
            Assert.False(device.IsDesktop);

            var changed = new List<string>();
            device.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            // Setting an unchanged value raises nothing. Of these four assignments, only the
            // changed Hostname and IsDesktop raise events, because Comment keeps its value.
            device.Hostname = "host";
            device.Hostname = "other";
            device.Comment = "comment";
            device.IsDesktop = true;
            Assert.Equal(new[] { "Hostname", "IsDesktop" }, changed);
        }

        [Fact]
        public void FindExtensionAndBuildAbsoluteUriServeExtensions()
        {
            // App.AllExtensions is process-wide and set up by the start, so it is saved and
            // restored around the changes.
            Extensions loaded = App.AllExtensions;
            try
            {
                App.AllExtensions = null;
                Assert.Null(App.FindExtension("Foo"));
                App.AllExtensions = new Extensions { Extension = new[] { Extension("Foo") } };
                Assert.Same(App.AllExtensions.Extension[0], App.FindExtension("Foo"));
                // The lookup is exact: a different case or added spaces find nothing.
                Assert.Null(App.FindExtension("foo"));
                Assert.Null(App.FindExtension(" Foo "));
            }
            finally
            {
                App.AllExtensions = loaded;
            }

            // A relative first argument makes the result the scheme, server and /WIF/ followed by
            // the second argument, while an absolute first argument is returned unchanged.
            Assert.Equal("http://device.test/WIF/Dir/Icon.png", App.BuildAbsoluteUri("Icon.png", "Dir/Icon.png").ToString());
            Assert.Equal("http://other.test/x.png", App.BuildAbsoluteUri("http://other.test/x.png", "Dir/x.png").ToString());
        }
    }
}
