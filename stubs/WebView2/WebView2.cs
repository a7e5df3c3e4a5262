// Stand-in for the WebView2 runtime (a browser engine) and its NuGet package, for machines without them:
// only the members that the application calls, with the package's signatures. It loads no page and runs no
// script. The control shows, as plain text, the address of the document and each message that the window
// posts to it; its input line lets a person play the page: a JSON text is posted to the window as the
// page's message, an address is followed as a link, and Shift+Enter asks for the address as a new window.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Unlike the real environment, this one starts no browser process: it ignores the browser
    /// folder and the options, completes at once and only keeps the user data folder.
    /// </summary>
    public class CoreWebView2EnvironmentOptions { }

    public enum CoreWebView2WebErrorStatus { Unknown }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) { UserDataFolder = userDataFolder; }

        public string UserDataFolder { get; private set; }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
        {
            // This returns the version of this assembly, not of an installed runtime, so the stub
            // never reports that a runtime is missing.
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        // Nothing is fetched, so a navigation that was not cancelled always completes.
        public bool IsSuccess { get { return true; } }
        /// <summary>
        /// The real property describes why a navigation failed, but here it is fixed at Unknown.
        /// </summary>
        public CoreWebView2WebErrorStatus WebErrorStatus { get { return CoreWebView2WebErrorStatus.Unknown; } }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 owner;
        private readonly List<string> documentScripts = new List<string>();

        internal CoreWebView2(WinForms.WebView2 owner) { this.owner = owner; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // The real control runs each added script in every new document, but here the script
            // is only counted, and the returned id is the new count.
            documentScripts.Add(javaScript);
            return Task.FromResult(documentScripts.Count.ToString());
        }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) { owner.Display("Navigation cancelled: " + uri); return; }
            Source = uri;
            owner.Display("Document: " + uri + " (" + documentScripts.Count + " script(s) on document created)");
            // As in the real control, completion is raised after Navigate has returned.
            owner.BeginInvoke((Action)delegate { if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs()); });
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            // The real control hands the message to the page's script, but here it is only
            // appended to the text view.
            owner.Display("Message to the page: " + webMessageAsJson);
        }

        internal void ReceiveFromPage(string json)
        {
            if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));
        }

        internal void RequestNewWindow(string uri)
        {
            var request = new CoreWebView2NewWindowRequestedEventArgs(uri);
            if (NewWindowRequested != null) NewWindowRequested(this, request);
            if (!request.Handled) Navigate(uri);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Panel
    {
        private readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly TextBox input = new TextBox { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(page);
            Controls.Add(input);
            input.KeyDown += Play;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored, and the method completes at once instead of
            // waiting for a browser to start.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(true);
        }

        public void Reload()
        {
            if (CoreWebView2 != null) CoreWebView2.Navigate(CoreWebView2.Source);
        }

        internal void Display(string line)
        {
            page.AppendText(line + Environment.NewLine);
        }

        private void Play(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter || CoreWebView2 == null) return;
            e.SuppressKeyPress = true;
            string text = input.Text.Trim();
            input.Clear();
            if (text.Length == 0) return;
            if (text.StartsWith("{")) CoreWebView2.ReceiveFromPage(text);
            else if (e.Shift) CoreWebView2.RequestNewWindow(text);
            else CoreWebView2.Navigate(text);
        }
    }
}
