// Stand-in for the Microsoft.Web.WebView2 package where it cannot run (no Windows, no WebView2
// runtime): a plain view, not a browser. It loads a page over HTTP and shows its text, with only
// the members that src/Program.cs uses.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
        public string BrowserExecutableFolder { get; set; }
    }

    public class WebView2 : TextBox
    {
        public WebView2()
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Vertical;
        }

        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions)
        {
            // Like the runtime, the view needs its user data folder: one that cannot be made fails.
            Directory.CreateDirectory(CreationProperties.UserDataFolder);
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment { }

    public class CoreWebView2ControllerOptions { }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2
    {
        readonly Control view;
        string html = "";

        public CoreWebView2(Control view) { this.view = view; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void Navigate(string uri)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string page = null;
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        page = client.DownloadString(uri);
                    }
                }
                catch (WebException) { }
                try
                {
                    view.BeginInvoke(new Action(delegate
                    {
                        if (page != null)
                        {
                            html = page;
                            view.Text = WebUtility.HtmlDecode(Regex.Replace(page, "<[^>]*>", "")).Trim();
                        }
                        EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = NavigationCompleted;
                        if (handler != null) handler(this, new CoreWebView2NavigationCompletedEventArgs(page != null));
                    }));
                }
                catch (InvalidOperationException) { } // the view is gone
            });
        }

        // Knows one script, document.title (with any fallback after it); any other yields null.
        public Task<string> ExecuteScriptAsync(string script)
        {
            if (!script.StartsWith("document.title")) return Task.FromResult("null");
            Match title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string text = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : "";
            return Task.FromResult("\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
        }
    }
}
