/*
 * Hosts the library web app in a WebView2 control inside a themed WinForms window and connects it
 * to native update and shell actions. Once the form is shown, Configure builds a browser profile,
 * injects a bridge script, limits navigation to the application origin and starts periodic update
 * checks. Status flows one way, from Updater events and CheckUpdates into SendState, which posts a
 * JSON snapshot to the page. Commands flow back through ReceiveCommand. The checking, initialized
 * and closing flags gate both directions, and closing disposes the view and HTTP client before
 * handing a ready update to the installer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WelveRen.Release
{
    internal sealed class LibraryWindow : Form
    {
        /// <summary>
        /// Sets a DWM attribute on this window's handle; ApplyTheme uses it to style the title bar.
        /// </summary>
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        private readonly Updater updater;
        private readonly HttpClient http;
        private readonly WebView2 view = new WebView2();
        private readonly Timer timer = new Timer();
        /// <summary>
        /// Holds the last message from Updater.Status, which is sent to the page in each state
        /// snapshot.
        /// </summary>
        private string updateStatus = "Not checked yet.";
        /// <summary>
        /// Holds the round-trip UTC time of the last finished check, and stays null until a check
        /// ends.
        /// </summary>
        private string lastCheckUtc;
        /// <summary>
        /// True while CheckUpdates runs; it blocks overlapping checks and the restart command.
        /// </summary>
        private bool checking;
        /// <summary>
        /// Set once Configure has wired the WebView, so SendState never touches CoreWebView2 before
        /// it exists.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Set once by OnClosing; the callbacks test it so they do no work against disposed
        /// objects.
        /// </summary>
        private bool closing;
        private bool darkTheme = true;

        internal LibraryWindow()
        {
            Text = Paths.Name;
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Width = 1280; Height = 860; MinimumSize = new System.Drawing.Size(800, 600);
            BackColor = System.Drawing.Color.FromArgb(14, 42, 73);
            StartPosition = FormStartPosition.CenterScreen;

            // With AllowAutoRedirect off, a redirect response reaches Updater as it is instead of
            // being followed.
            HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false };
            http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(3) };
            updater = new Updater(http, Paths.Updates, Paths.Current);
            // Status may be raised off the UI thread, so the message is marshalled with
            // BeginInvoke. The handle and disposal checks stop BeginInvoke from being called when
            // there is no live window.
            updater.Status += delegate(string message)
            {
                if (closing || IsDisposed || !IsHandleCreated) return;
                BeginInvoke((Action)delegate { updateStatus = message; SendState(); });
            };

            view.Dock = DockStyle.Fill;
            Controls.Add(view);
            // WebView setup waits for Shown, so the handle exists and a startup error can appear
            // over the window.
            Shown += Initialize;
            FormClosing += OnClosing;
            // Checks again every six hours.
            timer.Interval = 6 * 60 * 60 * 1000;
            // A tick that arrives while a check is running or the window is closing does nothing,
            // because CheckUpdates returns early.
            timer.Tick += async delegate { await CheckUpdates(); };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // ApplyTheme skips the DWM calls until a handle exists, so this is where the title bar
            // first gets styled, and it is styled again if the handle is recreated.
            ApplyTheme(darkTheme);
        }

        private void ApplyTheme(bool dark)
        {
            darkTheme = dark;
            BackColor = dark ? System.Drawing.Color.FromArgb(14, 42, 73) : System.Drawing.Color.FromArgb(248, 250, 252);
            if (!IsHandleCreated) return;
            int value = dark ? 1 : 0;
            DwmSetWindowAttribute(Handle, 20, ref value, sizeof(int));
            // The two color attributes are sent only on build 22000 and later; earlier builds get
            // only the first attribute.
            if (Environment.OSVersion.Version.Build >= 22000)
            {
                // ToWin32 packs the color as a COLORREF int; for example, white becomes
                // 0x00FFFFFF.
                int caption = System.Drawing.ColorTranslator.ToWin32(BackColor);
                int text = System.Drawing.ColorTranslator.ToWin32(dark ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(15, 23, 42));
                DwmSetWindowAttribute(Handle, 35, ref caption, sizeof(int));
                DwmSetWindowAttribute(Handle, 36, ref text, sizeof(int));
            }
        }
        private async Task Configure()
        {
            Directory.CreateDirectory(Paths.Profile);
            // A separate user data folder under Paths.Profile keeps this app's browser cookies and
            // cache.
            var environment = await CoreWebView2Environment.CreateAsync(null, Paths.Profile, null);
            await view.EnsureCoreWebView2Async(environment);
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.IsStatusBarEnabled = false;
            view.CoreWebView2.WebMessageReceived += ReceiveCommand;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WelveRen.Release.DesktopBridge.js"))
            using (StreamReader reader = new StreamReader(stream))
            {
                // The bridge script is read from an embedded resource with its origin placeholder
                // filled in, then registered to run in each new document before page scripts.
                string script = reader.ReadToEnd().Replace("__APPLICATION_ORIGIN__", ReleaseSettings.ApplicationOrigin);
                await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
            }
            view.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs n)
            {
                Uri uri;
                // Cancels navigation outside the application origin, except about:blank, and also
                // cancels relative or malformed URIs. GetLeftPart(Authority) compares scheme, host
                // and any non-default port, so an http URL on the same host is cancelled.
                if (!Uri.TryCreate(n.Uri, UriKind.Absolute, out uri) || (uri.GetLeftPart(UriPartial.Authority) != ReleaseSettings.ApplicationOrigin && n.Uri != "about:blank")) n.Cancel = true;
            };
            view.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs n)
            {
                // Handled=true suppresses all popup windows. An https link on the app origin opens
                // in this view, other https links open in the default browser, and anything else
                // is dropped.
                n.Handled = true;
                Uri target;
                if (!Uri.TryCreate(n.Uri, UriKind.Absolute, out target) || target.Scheme != "https") return;
                if (target.GetLeftPart(UriPartial.Authority) == ReleaseSettings.ApplicationOrigin) view.CoreWebView2.Navigate(target.AbsoluteUri);
                else Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
            };
            view.CoreWebView2.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs n)
            {
                Paths.Log("Navigation complete success=" + n.IsSuccess + "; status=" + n.WebErrorStatus);
                if (!n.IsSuccess) Paths.Log("Library service offline; cached library remains available. Reload with F5 after reconnecting.");
                // State is pushed after every load, even a failed one, but SendState posts nothing
                // unless the page is on the trusted origin.
                SendState();
            };
            // Set before the first navigation so the NavigationCompleted handler can already post
            // state.
            initialized = true;
            view.CoreWebView2.Navigate(ReleaseSettings.ApplicationOrigin + "/");
            Paths.Log("Native window initialized; version=" + ReleaseSettings.Version + "; identity=" + Paths.Identity);
            timer.Start();
            // Runs the first check right away; the timer handles the later ones.
            await CheckUpdates();
        }

        /// <summary>
        /// Stricter than the navigation filter: it requires https and the exact origin, so
        /// about:blank and other pages never exchange messages.
        /// </summary>
        private bool TrustedDocument(string source)
        {
            Uri uri;
            return Uri.TryCreate(source, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.GetLeftPart(UriPartial.Authority) == ReleaseSettings.ApplicationOrigin;
        }
        private void SendState()
        {
            if (closing || !initialized || !TrustedDocument(view.CoreWebView2.Source)) return;
            // The anonymous object serializes to type, version, update, checking, available and
            // lastCheckUtc; available is null when no manifest is ready.
            view.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new { type = "lukas-windows-state", version = ReleaseSettings.Version, update = updateStatus, checking, available = updater.ReadyManifest == null ? null : updater.ReadyManifest.version, lastCheckUtc }));
        }
        private async void ReceiveCommand(object sender, CoreWebView2WebMessageReceivedEventArgs message)
        {
            // The message is accepted only when both the sending frame and the top-level document
            // are on the trusted origin. Payloads over 1024 characters are dropped before parsing.
            if (closing || !TrustedDocument(message.Source) || !TrustedDocument(view.CoreWebView2.Source) || message.WebMessageAsJson.Length > 1024) return;
            try
            {
                // If the JSON is malformed or has the wrong shape, the exception goes to the catch
                // below and only its type name is logged.
                Dictionary<string, string> data = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(message.WebMessageAsJson);
                string type;
                if (!data.TryGetValue("type", out type) || type != "lukas-windows-command") return;
                string action;
                if (!data.TryGetValue("action", out action)) return;
                switch (action)
                {
                    case "restart":
                        // Restart is refused while a check runs. When LoadReady returns true the
                        // window closes, and OnClosing then launches the installer.
                        if (!checking && updater.LoadReady()) Close();
                        break;
                    case "reload":
                        view.Reload();
                        break;
                    case "open-data":
                        Directory.CreateDirectory(Paths.Data);
                        Process.Start(Paths.Data);
                        break;
                    case "check":
                        // Manual checks pass true for retryFailed, while timer and startup checks
                        // leave it false.
                        await CheckUpdates(true);
                        break;
                    case "state":
                        SendState();
                        break;
                    case "theme":
                        string theme;
                        // Only the exact strings dark and light change the theme; any other value
                        // is ignored.
                        if (data.TryGetValue("theme", out theme) && (theme == "dark" || theme == "light")) ApplyTheme(theme == "dark");
                        break;
                }
            }
            catch (Exception error) { Paths.Log("Native command rejected: " + error.GetType().Name); }
        }
        private async Task CheckUpdates(bool retryFailed = false)
        {
            // A call during a running check or after closing returns at once and does nothing.
            if (checking || closing) return;
            checking = true; SendState();
            // The finally block clears checking and stamps lastCheckUtc even when CheckAsync
            // throws, so the page never stays in the checking state. The exception still reaches
            // the caller.
            try { await updater.CheckAsync(retryFailed); }
            finally { checking = false; lastCheckUtc = DateTime.UtcNow.ToString("o"); if (!closing) SendState(); }
        }

        private async void Initialize(object sender, EventArgs e)
        {
            try { await Configure(); }
            catch (Exception error)
            {
                // Any failure in Configure lands here, including an error from its first update
                // check.
                MessageBox.Show(this, "The application runtime could not start. Run the installer to repair WebView2.\n" + error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Prevents the teardown from running twice if FormClosing is raised again.
            if (closing) return;
            closing = true;
            timer.Stop();
            view.Dispose();
            http.Dispose();
            // The install is started only when a manifest is ready, and it is given this process's
            // ID.
            if (updater.ReadyManifest != null) Updater.StartInstallAfterExit(Process.GetCurrentProcess().Id);
        }
    }
}
