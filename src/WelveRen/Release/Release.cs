/*
 * Checks for, downloads, verifies and applies signed application updates. Updater.CheckAsync
 * fetches a signed envelope, VerifyEnvelope checks its RSA signature and manifest fields, and the
 * installer is streamed to a partial file, checked by VerifyInstaller against the manifest's size
 * and SHA-256, then renamed to installer.exe next to a ready.json copy of the envelope.
 * StartInstallAfterExit re-verifies those files and launches a copy of the running executable as
 * an update agent, whose Apply waits for the old process, runs the installer silently and restarts
 * the application. CheckAsync and Apply each hold an update.lock file opened without sharing, and
 * failed-version.txt records a release whose install failed so later checks skip it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace WelveRen.Release
{
    /// <summary>
    /// Wire format of the update file: payload is base64 of the manifest JSON bytes and signature
    /// is base64 of an RSA signature over exactly those bytes, so the signature is checked before
    /// the payload is parsed.
    /// </summary>
    internal sealed class Envelope { public string payload { get; set; } public string signature { get; set; } }
    /// <summary>
    /// Property names are lowercase to match the JSON keys JavaScriptSerializer reads;
    /// VerifyEnvelope checks every field before a Manifest is returned.
    /// </summary>
    internal sealed class Manifest {
        public string version { get; set; } public string applicationId { get; set; } public string channel { get; set; }
        public string architecture { get; set; } public int minimumWindowsBuild { get; set; } public string installer { get; set; }
        public long bytes { get; set; } public string sha256 { get; set; }
    }
    internal static class Paths {
        internal const string Name = "Selnera’s Movies and Series Library";
        internal const string Identity = "Selnera.MoviesAndSeriesLibrary";
        /// <summary>
        /// Two directories above the executable's folder; Apply receives this as its install
        /// directory and expects installation.id there.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        internal static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selnera", ReleaseSettings.DataFolder);
        internal static readonly string Profile = Path.Combine(Data, "WebView2");
        internal static readonly string Updates = Path.Combine(Data, "Updates");
        internal static string Ready { get { return Path.Combine(Updates, "ready.json"); } }
        /// <summary>
        /// Parsed once when the type initializes, so a malformed ReleaseSettings.Version makes the
        /// first use of Paths throw.
        /// </summary>
        internal static readonly Version Current = new Version(ReleaseSettings.Version);
        /// <summary>
        /// Failures are swallowed so logging can never break an update step; each line starts with
        /// a round-trip UTC timestamp.
        /// </summary>
        internal static void Log(string value) { try { Directory.CreateDirectory(Data); File.AppendAllText(Path.Combine(Data, "application.log"), DateTime.UtcNow.ToString("o") + " " + value + Environment.NewLine); } catch { } }
    }
    internal sealed class Updater {
        /// <summary>
        /// Upper bound for manifest.bytes: 25 × 1024 × 1024 bytes.
        /// </summary>
        internal const long MaximumBytes = 26214400;
        internal event Action<string> Status;
        private readonly HttpClient client; private readonly string folder; private readonly Version current;
        /// <summary>
        /// Null means no verified installer is waiting; set by LoadReady or a finished download and
        /// cleared when LoadReady fails.
        /// </summary>
        internal Manifest ReadyManifest;
        internal Updater(HttpClient http, string updateFolder, Version installedVersion) { client = http; folder = updateFolder; current = installedVersion; }
        private void Report(string message) { if (Status != null) Status(message); Paths.Log(message); }
        /// <summary>
        /// Order matters: size limits, then signature over the raw payload, then parsing and field
        /// checks, so unsigned content is never deserialized into a Manifest.
        /// </summary>
        internal static Manifest VerifyEnvelope(string json, Version installedVersion) {
            if (json.Length > 32 * 1024) throw new InvalidDataException("Update manifest is too large.");
            var ser = new JavaScriptSerializer(); var envelope = ser.Deserialize<Envelope>(json);
            var payload = Convert.FromBase64String(envelope.payload); if (payload.Length > 16 * 1024) throw new InvalidDataException("Update payload is too large.");
            using (var rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(ReleaseSettings.PublicKey);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.signature))) throw new CryptographicException("Update signature is invalid.");
            }
            var manifest = ser.Deserialize<Manifest>(Encoding.UTF8.GetString(payload));
            Version v; if (!Version.TryParse(manifest.version, out v) || v.ToString(3) != manifest.version || v <= installedVersion) throw new InvalidDataException("Update is not newer than the installed version.");
            // Build compares against the running Windows build number, e.g. minimumWindowsBuild
            // 19041 on build 19045 passes.
            if (manifest.applicationId != Paths.Identity || manifest.channel != "stable" || manifest.architecture != "x64" || manifest.minimumWindowsBuild > Environment.OSVersion.Version.Build) throw new InvalidDataException("Update is incompatible with this application or Windows version.");
            // The installer address must be absolute HTTPS on one fixed host, carry no query,
            // fragment or user info, and sit under /releases/.
            Uri installer; if (!Uri.TryCreate(manifest.installer, UriKind.Absolute, out installer) || installer.Scheme != Uri.UriSchemeHttps || installer.GetLeftPart(UriPartial.Authority) != "https://downloads.example" || installer.Query.Length != 0 || installer.Fragment.Length != 0 || installer.UserInfo.Length != 0 || !installer.AbsolutePath.StartsWith("/releases/")) throw new InvalidDataException("Update download address is not trusted.");
            // bytes must lie between 1024 and MaximumBytes; sha256 must be 64 hex digits in either
            // case, since VerifyInstaller compares ignoring case.
            if (manifest.bytes < 1024 || manifest.bytes > MaximumBytes || manifest.sha256 == null || manifest.sha256.Length != 64 || manifest.sha256.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Update integrity fields are invalid.");
            return manifest;
        }
        internal static void VerifyInstaller(string path, Manifest manifest) {
            // Length is checked first so a truncated file fails without hashing.
            var info = new FileInfo(path); if (!info.Exists || info.Length != manifest.bytes) throw new InvalidDataException("Update download is incomplete.");
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path)) {
                var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(actual, manifest.sha256, StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("Update checksum is invalid.");
            }
        }
        /// <summary>
        /// Readers see either the old file or the complete new one: contents go to path + ".new",
        /// are flushed to disk, then swapped in by Replace or Move. A stale ".new" is overwritten
        /// by FileMode.Create.
        /// </summary>
        internal static void AtomicWrite(string path, string contents) {
            var temporary = path + ".new";
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { var c = Encoding.UTF8.GetBytes(contents); stream.Write(c, 0, c.Length); stream.Flush(true); }
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }
        /// <summary>
        /// Re-verifies both ready.json and installer.exe on each call; any missing file or failed
        /// check returns false rather than throwing.
        /// </summary>
        internal bool LoadReady() {
            try {
                var json = File.ReadAllText(Path.Combine(folder, "ready.json"));
                ReadyManifest = VerifyEnvelope(json, current);
                VerifyInstaller(Path.Combine(folder, "installer.exe"), ReadyManifest);
                Report("Version " + ReadyManifest.version + " ready — installs after you close the application.");
                return true;
            } catch { ReadyManifest = null; return false; }
        }
        internal async System.Threading.Tasks.Task CheckAsync(bool retryFailed = false) {
            Directory.CreateDirectory(folder);
            try {
            // One three-minute budget covers both the manifest and the installer download.
            using (var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(3)))
            using (var lockStream = new FileStream(Path.Combine(folder, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                // An explicit retry forgets the failed release so it can be downloaded again.
                var failedPath = Path.Combine(folder, "failed-version.txt"); if (retryFailed && File.Exists(failedPath)) File.Delete(failedPath);
                // A previously verified download skips the network entirely.
                if (LoadReady()) return;
                Report("Checking for application updates…");
                string envelope;
                using (var manifestResponse = await client.GetAsync("https://downloads.example/stable/latest.json", HttpCompletionOption.ResponseHeadersRead, timeout.Token)) {
                    manifestResponse.EnsureSuccessStatusCode();
                    using (var input = await manifestResponse.Content.ReadAsStreamAsync())
                    using (var ms = new MemoryStream()) {
                        var buffer = new byte[4096]; int n;
                        // Counts bytes as they arrive and stops past 32 KiB, the same cap
                        // VerifyEnvelope applies, without buffering an oversized body.
                        while ((n = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0) { if (ms.Length + n > 32 * 1024) throw new IOException("Manifest size limit."); ms.Write(buffer, 0, n); }
                        envelope = Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
                Manifest manifest;
                try { manifest = VerifyEnvelope(envelope, current); }
                catch (InvalidDataException ex) when (ex.Message == "Update is not newer than the installed version.") { Report("Application is up to date (" + current.ToString(3) + ")."); return; }
                // A release that failed to install is skipped until retryFailed clears
                // failed-version.txt.
                if (File.Exists(failedPath) && File.ReadAllText(failedPath).Trim() == manifest.version) { Report("Version " + manifest.version + " failed to install. Current version retained; use Check for application updates to retry."); return; }
                var partial = Path.Combine(folder, "installer.partial");
                Report("Downloading version " + manifest.version + "…");
                try {
                    using (var installer = await client.GetAsync(manifest.installer, HttpCompletionOption.ResponseHeadersRead, timeout.Token)) {
                        installer.EnsureSuccessStatusCode();
                        // When the server sends Content-Length, it must equal manifest.bytes.
                        if (installer.Content.Headers.ContentLength.HasValue && installer.Content.Headers.ContentLength.Value != manifest.bytes) throw new IOException("Download length mismatch.");
                        using (var src = await installer.Content.ReadAsStreamAsync())
                        using (var dst = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None)) {
                            var buffer = new byte[65536]; int n; long total = 0;
                            // The running total stops bodies longer than promised even when no
                            // Content-Length was sent.
                            while ((n = await src.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0) { total += n; if (total > manifest.bytes) throw new IOException("Download size limit."); await dst.WriteAsync(buffer, 0, n, timeout.Token); }
                            dst.Flush(true);
                        }
                    }
                    // Verified before the rename, so installer.exe only ever holds a file that
                    // passed the hash check.
                    VerifyInstaller(partial, manifest);
                    var target = Path.Combine(folder, "installer.exe");
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(partial, target);
                    // ready.json is written after installer.exe is in place, so LoadReady and the
                    // agent find the matching installer.
                    AtomicWrite(Path.Combine(folder, "ready.json"), envelope);
                    ReadyManifest = manifest;
                    Report("Version " + manifest.version + " ready — installs after you close the application.");
                } finally { if (File.Exists(partial)) File.Delete(partial); }
            }
            }
            catch (IOException) { Report("Update check unavailable or already running. Your current application remains usable."); }
            catch (Exception ex) { Paths.Log("Update check failed: " + ex.GetType().Name); Report("Update service unavailable. Your current application remains usable; it will retry automatically."); }
        }
        /// <summary>
        /// Copies the executable, its config and the WebView2 libraries into Updates so the agent
        /// runs from there instead of from Root, which the installer writes to. pid is the process
        /// the agent waits for.
        /// </summary>
        internal static bool StartInstallAfterExit(int pid) {
            try {
                var manifest = VerifyEnvelope(File.ReadAllText(Paths.Ready), Paths.Current);
                VerifyInstaller(Path.Combine(Paths.Updates, "installer.exe"), manifest);
                var agent = Path.Combine(Paths.Updates, "UpdateAgent.exe");
                File.Copy(Application.ExecutablePath, agent, true);
                File.Copy(Application.ExecutablePath + ".config", agent + ".config", true);
                foreach (var name in new [] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(Paths.Updates, name), true);
                // The agent's arguments are the flag, the pid and the quoted root: the three
                // values Apply requires.
                var info = new System.Diagnostics.ProcessStartInfo(agent, "--apply-update " + pid + " \"" + Paths.Root + "\""); info.UseShellExecute = false; info.CreateNoWindow = true; System.Diagnostics.Process.Start(info); return true;
            } catch (Exception ex) { Paths.Log("Update handoff failed: " + ex.GetType().Name); return false; }
        }
        /// <summary>
        /// Returns 0 on success, 1 on failure, 2 on wrong argument count, 3 on install marker
        /// mismatch, 4 if the old process is still running after 60 s and 5 if the installer is
        /// still running after 3 minutes.
        /// </summary>
        internal static int Apply(string[] args) {
            string root = null, failedVersion = null;
            try {
                if (args.Length != 3) return 2;
                int pid = int.Parse(args[1]);
                root = Path.GetFullPath(args[2]);
                var marker = Path.Combine(root, "installation.id");
                if (!File.Exists(marker) || File.ReadAllText(marker).Trim() != Paths.Identity) return 3;
                // GetProcessById throws ArgumentException when no process has that id, meaning the
                // application has already exited, so waiting is skipped.
                try { using (var process = System.Diagnostics.Process.GetProcessById(pid)) if (!process.WaitForExit(60000)) return 4; } catch (ArgumentException) { }
                Directory.CreateDirectory(Paths.Updates);
                using (var lockStream = new FileStream(Path.Combine(Paths.Updates, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                    // The installed version comes from current.txt in root, so the newer-version
                    // check reflects what is actually on disk.
                    var current = new Version(File.ReadAllText(Path.Combine(root, "current.txt")).Trim());
                    var manifest = VerifyEnvelope(File.ReadAllText(Paths.Ready), current);
                    // Set only after verification, so the failure handler records a version only
                    // for a verified release.
                    failedVersion = manifest.version;
                    var installer = Path.Combine(Paths.Updates, "installer.exe");
                    // Holding the installer open with read-only sharing stops it from being
                    // replaced between the hash check and its launch.
                    using (var installerLock = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                        VerifyInstaller(installer, manifest);
                        var startInfo = new System.Diagnostics.ProcessStartInfo(installer, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOAUTOLAUNCH /DIR=\"" + root + "\" /LOG=\"" + Path.Combine(Paths.Updates, "installer.log") + "\"");
                        startInfo.UseShellExecute = false;
                        using (var process = System.Diagnostics.Process.Start(startInfo)) {
                            // The installer is left running and the lock is released; no failure
                            // is recorded.
                            if (!process.WaitForExit(180000)) { Paths.Log("Update installer still running; no competing retry started."); return 5; }
                            if (process.ExitCode != 0) throw new IOException("Installer failed with code " + process.ExitCode);
                        }
                    }
                    // The install counts only if current.txt now names the manifest version.
                    if (File.ReadAllText(Path.Combine(root, "current.txt")).Trim() != manifest.version) throw new IOException("Installer did not activate expected release.");
                    // Removing ready.json stops the same release from being applied again.
                    File.Delete(Paths.Ready); Paths.Log("Application update installed: " + manifest.version);
                }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(root, Paths.Name + ".exe")) { UseShellExecute = false });
                return 0;
            } catch (Exception ex) {
                Paths.Log("Update install failed; previous version retained: " + ex.GetType().Name);
                // Recording the version makes CheckAsync skip it until a manual retry; deleting
                // ready.json stops another handoff.
                try { if (failedVersion != null) { AtomicWrite(Path.Combine(Paths.Updates, "failed-version.txt"), failedVersion); File.Delete(Paths.Ready); } } catch { }
                // Relaunches the previous version only if root still carries the expected
                // installation marker.
                try { if (root != null && File.ReadAllText(Path.Combine(root, "installation.id")).Trim() == Paths.Identity) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(root, Paths.Name + ".exe")) { UseShellExecute = false }); } catch { }
                return 1;
            }
        }
    }
}
