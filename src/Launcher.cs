/*
 * Reads the active release version from current.txt beside the launcher, resolves that release's
 * executable under versions/<version>, falls back to the release named in previous.txt when that
 * executable is missing, and starts it; any failure is shown in an error dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class Launcher
{
    [STAThread]
    static void Main()
    {
        try
        {
            string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string version = File.ReadAllText(Path.Combine(appDirectory, "current.txt")).Trim();
            Version parsedVersion;
            // Requiring the parsed version to print back identically rejects forms like "1.02",
            // which parses to 1.2, so only canonical version text becomes a folder name.
            if (!Version.TryParse(version, out parsedVersion) || parsedVersion.ToString() != version)
                throw new IOException("The installed release pointer is invalid.");
            string executablePath = Path.Combine(appDirectory, "versions", version, "Selnera’s Movies and Series Library.exe");
            if (!File.Exists(executablePath) && File.Exists(Path.Combine(appDirectory, "previous.txt")))
            {
                string previousVersion = File.ReadAllText(Path.Combine(appDirectory, "previous.txt")).Trim();
                Version parsedPrevious;
                // An invalid previous.txt leaves the path unchanged, so the check below reports
                // the install as incomplete.
                if (Version.TryParse(previousVersion, out parsedPrevious) && parsedPrevious.ToString() == previousVersion)
                    executablePath = Path.Combine(appDirectory, "versions", previousVersion, "Selnera’s Movies and Series Library.exe");
            }
            if (!File.Exists(executablePath))
                throw new IOException("The installed release is incomplete. Run the installer again to repair it. Personal data is retained.");
            ProcessStartInfo start = new ProcessStartInfo(executablePath);
            // Relative paths in the started program resolve against its release folder, not the
            // launcher's folder.
            start.WorkingDirectory = Path.GetDirectoryName(executablePath);
            start.UseShellExecute = false;
            Process.Start(start);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Selnera’s Movies and Series Library", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
