/*
 * Starts the program in one of three modes: answer a runtime probe, apply a staged update, or open
 * the single library window. The two command-line modes run before any identity or window setup
 * and report only through the exit code. A normal start sets and reads back the process
 * AppUserModelID and logs whether it matched. It then uses a named mutex, so a second instance
 * shows a message and exits.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WelveRen.Release
{
    internal static class Program
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SetCurrentProcessExplicitAppUserModelID(string identity);
        [DllImport("shell32.dll")] private static extern int GetCurrentProcessExplicitAppUserModelID(out IntPtr identity);
        [STAThread] private static void Main(string[] args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length > 0 && args[0] == "--runtime-check")
            {
                try
                {
                    string version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                    // Exit code 0 means a WebView2 runtime reported a version; a missing version
                    // or any exception gives 1.
                    Environment.ExitCode = String.IsNullOrEmpty(version) ? 1 : 0;
                }
                catch { Environment.ExitCode = 1; }
                return;
            }
            if (args.Length > 0 && args[0] == "--apply-update")
            {
                // Returns Updater.Apply's result as the exit code and never opens the window.
                Environment.ExitCode = Updater.Apply(args);
                return;
            }
            int setIdentity = SetCurrentProcessExplicitAppUserModelID(Paths.Identity);
            IntPtr identityPointer;
            int getIdentity = GetCurrentProcessExplicitAppUserModelID(out identityPointer);
            // The returned string is allocated for the caller, so it is copied and then freed with
            // FreeCoTaskMem; a null pointer gives an empty string.
            string identity = identityPointer == IntPtr.Zero ? "" : Marshal.PtrToStringUni(identityPointer);
            if (identityPointer != IntPtr.Zero) Marshal.FreeCoTaskMem(identityPointer);
            // Logs true only when both calls returned zero and the read-back ID equals
            // Paths.Identity; a mismatch does not stop startup.
            Paths.Log("AppUserModelID verified=" + (setIdentity == 0 && getIdentity == 0 && identity == Paths.Identity));
            bool first;
            // The mutex is held until Application.Run returns, and the Local prefix limits it to
            // the current session.
            using (new Mutex(true, "Local\\Selnera.MoviesAndSeriesLibrary.Application", out first))
            {
                if (!first) { MessageBox.Show("The application is already open.", Paths.Name); return; }
                Application.Run(new LibraryWindow());
            }
        }
    }

    /// <summary>
    /// Holds compile-time release constants; ApplicationOrigin decides which pages LibraryWindow
    /// will navigate to and exchange messages with.
    /// </summary>
    internal static class ReleaseSettings
    {
        internal const string Version = "4.4.0";
        internal const string ApplicationOrigin = "https://app.example";
        internal const string UpdateOrigin = "https://windows-releases.example";
        internal const string DataFolder = "Movies and Series Library";
        internal const string PublicKey = @"<RSAKeyValue><Modulus>vmY/E/dOB4PwiD/mSLVd6gQZxj+Axx0dsApExG8Kts/1rEuNyz5+smm2J0FFvJZGEpC6ptYTE1WJt6b2hIQDl8ogWcsWf3Gwv6EXz4eJyGDgO5XjKeKu9sVSJaOVWZ8gs0i3GbMJXKqNegEw+4gZ5wv5P2sLRPe1VgPE83xrMwlmdlSCE5eArNSJGUxuRVcHD5IuVqbuMLwdjRiu6XwrbZi6OpTJjf1CeAu3OUwsSBN9VZmq1IH4rwm/9arO8Km2v/NqQeo/wH0rweneI6C1H/lgLeFUuVtqEQ9PwruOyZwjzKct70ZyXPDny+r0p/BjjVDH/SqSN+isweHruF/DkctIJ89F2x5CYmC61U81sQntzoCGc3xiQ6yHgWgYZmkjwYZboGhqlT7Mnuqiszn/QUqEyVHGjWYD+Pii4LHbhAKyIva+JFU0E+wm2ujXgdDi4EamnuHbz++LKs2ythY66bauiy6B0fF+cpQDpzgi8TZnZFGB/gfFJDdrwJ3ID3U9</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
