// Stand-in for the Silverlight 5 runtime: the browser's services, answered by the host that
// runs the application (stubs/Browser), and the plug-in's client HTTP stack.
using System.Collections.Generic;
using System.Net;

namespace System.Windows.Browser
{
    /// <summary>What the page around the plug-in does for the application.</summary>
    internal interface IBrowserHost
    {
        IDictionary<string, string> QueryString { get; }
        string UserAgent { get; }
        MessageBoxResult ShowMessage(string text, string caption, MessageBoxButton button);
        void Navigate(Uri uri, string target);
        void Eval(string script);
        void Invoke(string name, object[] args);
        void Submit();
    }

    public static class HtmlPage
    {
        internal static IBrowserHost Host;

        public static HtmlDocument Document { get; } = new HtmlDocument();
        public static HtmlWindow Window { get; } = new HtmlWindow();
        public static BrowserInformation BrowserInformation { get; } = new BrowserInformation();
    }

    public sealed class HtmlDocument
    {
        public IDictionary<string, string> QueryString
        {
            get { return HtmlPage.Host.QueryString; }
        }

        /// <summary>Submits the page's form, which reloads the page.</summary>
        public void Submit()
        {
            HtmlPage.Host.Submit();
        }
    }

    public sealed class HtmlWindow
    {
        public void Navigate(Uri navigateToUri, string target)
        {
            HtmlPage.Host.Navigate(navigateToUri, target);
        }

        public object Eval(string code)
        {
            HtmlPage.Host.Eval(code);
            return null;
        }

        public object Invoke(string name, params object[] args)
        {
            HtmlPage.Host.Invoke(name, args);
            return null;
        }
    }

    public sealed class BrowserInformation
    {
        public string UserAgent
        {
            get { return HtmlPage.Host.UserAgent; }
        }
    }
}

namespace System.Net.Browser
{
    /// <summary>The client HTTP stack: real HTTP requests whose callbacks run on pool threads.</summary>
    public static class WebRequestCreator
    {
        public static IWebRequestCreate ClientHttp { get; } = new ClientHttpCreator();

        private sealed class ClientHttpCreator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateHttp(uri);
            }
        }
    }
}
