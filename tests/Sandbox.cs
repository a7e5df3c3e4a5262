/*
 * Gives the tests paths to the build output and fresh temporary folders, and starts built programs
 * under Mono with XDG_DATA_HOME set to a folder of their own. A module initializer gives this test
 * process its own XDG_DATA_HOME before any test runs. In-process calls and child processes
 * therefore each see separate data. Run and WaitFor both give up after about 30 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    // Keeps every run away from the user's own data: Mono takes LocalApplicationData from XDG_DATA_HOME.
    internal static class Sandbox
    {
        internal const string Executable = "Selnera’s Movies and Series Library.exe";
        /// <summary>
        /// The build output is four folders above the test assembly's base directory.
        /// </summary>
        internal static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "out"));
        internal static readonly string Application = Path.Combine(Out, "versions", "4.4.0", Executable);

        /// <summary>
        /// The C# compiler recognises the attribute declared at the bottom of this file by its
        /// name, so this runs when the test module loads.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Isolate() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder()); }

        internal static string NewFolder()
        {
            // A GUID in the N format is 32 hex digits without dashes, so each call gets a distinct
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "selnera-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // The application's data folder under a given XDG_DATA_HOME.
        internal static string DataFolder(string dataHome) { return Path.Combine(dataHome, "Selnera", "Movies and Series Library"); }

        internal static string Log(string dataHome)
        {
            string log = Path.Combine(DataFolder(dataHome), "application.log");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        // Starts a built program with Mono, as the README does, with a data folder of its own.
        internal static Process Start(string executable, string arguments, string dataHome)
        {
            var info = new ProcessStartInfo("mono", "\"" + executable + "\" " + arguments) { UseShellExecute = false };
            info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            return Process.Start(info);
        }

        internal static int Run(string executable, string arguments, string dataHome)
        {
            using (var process = Start(executable, arguments, dataHome))
            {
                // Waits up to 30000 ms. On timeout the process is killed before the exception is
                // thrown.
                if (process.WaitForExit(30000)) return process.ExitCode;
                process.Kill();
                throw new TimeoutException("still running: " + executable + " " + arguments);
            }
        }

        internal static void WaitFor(Func<bool> condition, string what)
        {
            // Polls every 100 ms for up to 300 tries. The final Assert evaluates the condition
            // once more, so a condition that turns true at the very end still passes.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition(), "timed out waiting for " + what);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
