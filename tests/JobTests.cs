using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using WelveRen.Release;
using Xunit;

namespace Tests
{
    public class JobTests
    {
        // A ready.json whose signature no key made.
        private const string UnsignedReady = "{\"payload\":\"e30=\",\"signature\":\"AAAA\"}";

        [Fact]
        public void LauncherStartsTheCurrentReleaseAndFallsBackToThePreviousOne()
        {
            // The root gets only the launcher and its config from the build output, and
            // current.txt and previous.txt name the two releases. Installing 4.3.0 alone first
            // makes the launcher fall back; installing 4.4.0 afterwards must make it pick the
            // current one.
            string root = Sandbox.NewFolder();
            foreach (string file in new[] { Sandbox.Executable, Sandbox.Executable + ".config" })
                File.Copy(Path.Combine(Sandbox.Out, file), Path.Combine(root, file));
            File.WriteAllText(Path.Combine(root, "current.txt"), "4.4.0");
            File.WriteAllText(Path.Combine(root, "previous.txt"), "4.3.0");
            string started = Path.Combine(root, "started.txt");
            Action<string> install = version =>
            {
                // An installed release that only writes down the folder it was started in.
                string folder = Directory.CreateDirectory(Path.Combine(root, "versions", version)).FullName;
                string release = Path.Combine(folder, Sandbox.Executable);
                // The release is a shell script under the .exe name. Its relative path
                // ../../started.txt reaches the root only if the launcher starts it with its own
                // versions folder as the working directory.
                File.WriteAllText(release, "#!/bin/sh\npwd > ../../started.txt\n");
                Process.Start("chmod", "+x \"" + release + "\"").WaitForExit();
            };

            install("4.3.0");
            // Exit code 0 covers only the launcher, and the release it started may write
            // started.txt later, so the test polls for the file.
            Assert.Equal(0, Sandbox.Run(Path.Combine(root, Sandbox.Executable), "", Sandbox.NewFolder()));
            Sandbox.WaitFor(() => File.Exists(started), "the previous release");
            Assert.EndsWith(Path.Combine("versions", "4.3.0"), File.ReadAllText(started).Trim());

            // Deleting the file keeps the second wait from being met by the first run's result.
            File.Delete(started);
            install("4.4.0");
            Assert.Equal(0, Sandbox.Run(Path.Combine(root, Sandbox.Executable), "", Sandbox.NewFolder()));
            Sandbox.WaitFor(() => File.Exists(started), "the current release");
            Assert.EndsWith(Path.Combine("versions", "4.4.0"), File.ReadAllText(started).Trim());
        }

        [Fact]
        public void RuntimeCheckFindsTheRuntime()
        {
            Assert.Equal(0, Sandbox.Run(Sandbox.Application, "--runtime-check", Sandbox.NewFolder()));
        }

        [Fact]
        public void NormalStartSetsTheIdentityOpensTheWindowAndLogs()
        {
            string data = Sandbox.NewFolder();
            using (var application = Sandbox.Start(Sandbox.Application, "", data))
            {
                // The application does not exit by itself, so it is killed in the finally, whether
                // the log line appeared or the wait timed out.
                try { Sandbox.WaitFor(() => Sandbox.Log(data).Contains("Navigation complete success=True"), "the page to load"); }
                finally { application.Kill(); }
            }
            // The log is read after the kill. These lines must therefore have been written before
            // the navigation completed.
            Assert.Contains("AppUserModelID verified=True", Sandbox.Log(data));
            Assert.Contains("Native window initialized; version=4.4.0", Sandbox.Log(data));
        }

        [Fact]
        public void WindowKeepsToItsOriginAndAnswersTheTrustedPage()
        {
            LibraryWindow window = null;
            // WinForms needs an STA thread with its own message loop. Every later touch of the
            // window or its controls goes through Invoke onto that thread.
            var thread = new Thread(() => { window = new LibraryWindow(); Application.Run(window); });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Invoke needs a window handle, so the test waits for it before the first call.
            Sandbox.WaitFor(() => window != null && window.IsHandleCreated, "the window");
            WebView2 view = null;
            TextBox page = null, input = null;
            window.Invoke((Action)(() =>
            {
                view = window.Controls.OfType<WebView2>().Single();
                page = view.Controls.OfType<TextBox>().Single(t => t.Multiline);
                input = view.Controls.OfType<TextBox>().Single(t => !t.Multiline);
            }));
            Func<string> shown = () => (string)window.Invoke((Func<string>)(() => page.Text));
            Func<string> source = () => (string)window.Invoke((Func<string>)(() => view.CoreWebView2.Source));
            Func<Color> colour = () => (Color)window.Invoke((Func<Color>)(() => window.BackColor));
            MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
            // Plays the page through the stand-in's input line, as a person would.
            Action<string, Keys> play = (text, keys) => window.Invoke((Action)(() => { input.Text = text; keyDown.Invoke(input, new object[] { new KeyEventArgs(keys) }); }));
            Func<string, string> command = body => "{\"type\":\"lukas-windows-command\"," + body + "}";
            // Each message that the window posts is one line in the page view, so this counts the
            // state messages posted so far.
            Func<int> states = () => shown().Split('\n').Count(line => line.Contains("\"type\":\"lukas-windows-state\""));
            try
            {
                Sandbox.WaitFor(() => shown().Contains("\"version\":\"4.4.0\"") && shown().Contains("\"checking\":false"), "the state on load");
                int before = states();
                // The count is read right after the Invoke returns, so the window must answer a
                // state command within the same call, with exactly one message.
                play(command("\"action\":\"state\""), Keys.Enter);
                Assert.Equal(before + 1, states());

                play(command("\"action\":\"theme\",\"theme\":\"light\""), Keys.Enter);
                Assert.Equal(Color.FromArgb(248, 250, 252), colour());
                // The first command is 1024 characters longer than a plain one, and the second has
                // a different type. The colour staying light shows that both were ignored.
                play(command("\"action\":\"theme\",\"theme\":\"dark\",\"padding\":\"" + new string('x', 1024) + "\""), Keys.Enter);
                play("{\"type\":\"other\",\"action\":\"theme\",\"theme\":\"dark\"}", Keys.Enter);
                Assert.Equal(Color.FromArgb(248, 250, 252), colour());

                // A link to another origin is cancelled, so Source keeps the page loaded at start.
                play("https://other.example/", Keys.Enter);
                Assert.Equal("https://app.example/", source());
                // Shift+Enter asks for a new window. The http address is refused, while the https
                // address on the app's origin ends with Source on that address.
                play("http://app.example/films", Keys.Enter | Keys.Shift);
                Assert.Equal("https://app.example/", source());
                play("https://app.example/series", Keys.Enter | Keys.Shift);
                Assert.Equal("https://app.example/series", source());
                // After navigating to about:blank, messages carry that Source, so the theme
                // command below must be refused and the colour must stay light.
                play("about:blank", Keys.Enter);
                Assert.Equal("about:blank", source());
                play(command("\"action\":\"theme\",\"theme\":\"dark\""), Keys.Enter);
                Assert.Equal(Color.FromArgb(248, 250, 252), colour());
            }
            finally
            {
                // Closing on the UI thread ends Application.Run, which lets the thread finish and
                // Join return.
                window.Invoke((Action)window.Close);
                thread.Join();
            }
        }

        [Fact]
        public void HandOffRefusesAnUpdateThatDoesNotVerify()
        {
            // Paths here resolve under the XDG_DATA_HOME that Sandbox set for this test process.
            Directory.CreateDirectory(Paths.Updates);
            File.WriteAllText(Paths.Ready, UnsignedReady);
            // The current process id is passed as the process to wait for. The result must be
            // false, and no update agent may be copied out.
            Assert.False(Updater.StartInstallAfterExit(Process.GetCurrentProcess().Id));
            Assert.False(File.Exists(Path.Combine(Paths.Updates, "UpdateAgent.exe")));
        }

        [Fact]
        public void ApplyUpdateAnswersWithItsExitCodes()
        {
            string data = Sandbox.NewFolder(), root = Sandbox.NewFolder();
            // Without arguments the exit code is 2. With a process id and a root that holds no
            // installation files it is 3.
            Assert.Equal(2, Sandbox.Run(Sandbox.Application, "--apply-update", data));
            Assert.Equal(3, Sandbox.Run(Sandbox.Application, "--apply-update " + int.MaxValue + " \"" + root + "\"", data));

            File.WriteAllText(Path.Combine(root, "installation.id"), "Selnera.MoviesAndSeriesLibrary");
            File.WriteAllText(Path.Combine(root, "current.txt"), "4.4.0");
            string updates = Directory.CreateDirectory(Path.Combine(Sandbox.DataFolder(data), "Updates")).FullName;
            File.WriteAllText(Path.Combine(updates, "ready.json"), UnsignedReady);
            // With installation.id and current.txt in the root and an unsigned ready.json in the
            // data folder's Updates, the exit code is 1 and the log reports that the old version
            // was kept.
            Assert.Equal(1, Sandbox.Run(Sandbox.Application, "--apply-update " + int.MaxValue + " \"" + root + "\"", data));
            Assert.Contains("Update install failed; previous version retained", Sandbox.Log(data));
        }
    }
}
