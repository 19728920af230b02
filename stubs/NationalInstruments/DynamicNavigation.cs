// Stand-in for the maker's DynamicNavigation.Utilities library: the loader of extension
// assemblies and the frame that loads them before it navigates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using DynamicNavigation.Utilities.Loader;

namespace DynamicNavigation.Utilities.Loader
{
    public class AssemblyDescription
    {
        public string AssemblyName { get; set; }
        public Uri Location { get; set; }
    }

    /// <summary>Downloads an extension's package from its Location on the device and loads it.</summary>
    public class DynamicLoader
    {
        public List<AssemblyDescription> AssemblyDescriptions { get; } = new List<AssemblyDescription>();

        internal void Load(string assemblyName, Action<Exception> completed)
        {
            if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == assemblyName))
            {
                completed(null);
                return;
            }
            AssemblyDescription description = AssemblyDescriptions.FirstOrDefault(d => d.AssemblyName == assemblyName);
            if (description == null)
            {
                completed(new InvalidOperationException("No extension assembly " + assemblyName));
                return;
            }
            var client = new WebClient();
            client.DownloadDataCompleted += (sender, e) =>
            {
                if (e.Error == null)
                {
                    Assembly.Load(e.Result);
                }
                completed(e.Error);
            };
            client.DownloadDataAsync(description.Location);
        }
    }
}

namespace DynamicNavigation.Utilities.Controls
{
    /// <summary>
    /// A frame whose target "/Assembly;component/Page.xaml" may name an extension not loaded yet:
    /// the DynamicLoader in the application's resources loads it first. An extension that can't be
    /// had fails its own navigation only.
    /// </summary>
    public class Frame : System.Windows.Controls.Frame
    {
        private const string Component = ";component/";

        protected override void LoadPage(Uri mapped, Action<object> complete)
        {
            string path = mapped.OriginalString.TrimStart('/');
            int split = path.IndexOf(Component, StringComparison.Ordinal);
            if (split < 0)
            {
                base.LoadPage(mapped, complete);
                return;
            }
            DynamicLoader loader = Application.Current.Resources.Select(r => r.Value).OfType<DynamicLoader>().First();
            loader.Load(path.Substring(0, split), error =>
            {
                if (error != null)
                {
                    throw new InvalidOperationException("Could not load " + mapped, error);
                }
                base.LoadPage(mapped, complete);
            });
        }
    }
}
