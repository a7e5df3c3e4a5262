/*
 * Tests the Updater against a handler that answers every request with one fixed body, so a check
 * runs without a network. Check builds an Updater for a temporary folder and version 4.4.0,
 * collects each Status message, waits for CheckAsync and asserts that no manifest became ready.
 * The remaining tests call the static checks directly: envelope signature and size, installer size
 * and hash, and whole-file replacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelveRen.Release;
using Xunit;

namespace Tests
{
    public class UpdateTests
    {
        // Answers as the update server would, with the body it is given.
        private sealed class UpdateServer : HttpMessageHandler
        {
            private readonly string body;
            internal UpdateServer(string body) { this.body = body; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The request's address and method are ignored, and every answer is 200 OK with
                // the given body.
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
            }
        }

        private static string Unsigned()
        {
            // The manifest names version 9.0.0, newer than the 4.4.0 under test. Its signature
            // field holds 384 zero bytes, so the envelope parses but, as the tests expect, fails
            // verification.
            string manifest = "{\"version\":\"9.0.0\",\"applicationId\":\"Selnera.MoviesAndSeriesLibrary\",\"channel\":\"stable\",\"architecture\":\"x64\",\"minimumWindowsBuild\":0,\"installer\":\"https://downloads.example/releases/setup.exe\",\"bytes\":2048,\"sha256\":\"" + new string('a', 64) + "\"}";
            return "{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest)) + "\",\"signature\":\"" + Convert.ToBase64String(new byte[384]) + "\"}";
        }

        private static List<string> Check(string folder, string answer, bool retryFailed = false)
        {
            var updater = new Updater(new HttpClient(new UpdateServer(answer)), folder, new Version("4.4.0"));
            var status = new List<string>();
            updater.Status += status.Add;
            // Wait blocks until the check ends, so the Status list is complete when it is
            // returned.
            updater.CheckAsync(retryFailed).Wait();
            Assert.Null(updater.ReadyManifest);
            return status;
        }

        [Fact]
        public void CheckRefusesAnUnsignedManifest()
        {
            string folder = Sandbox.NewFolder();
            Assert.StartsWith("Update service unavailable.", Check(folder, Unsigned()).Last());
            Assert.False(File.Exists(Path.Combine(folder, "ready.json")));
        }

        [Fact]
        public void CheckStopsOnAnOversizedManifestOrAHeldLock()
        {
            string folder = Sandbox.NewFolder();
            // 32 * 1024 + 1 = 32769 characters, one past 32 KiB, must stop the check with the same
            // message as a held lock.
            Assert.StartsWith("Update check unavailable or already running.", Check(folder, new string(' ', 32 * 1024 + 1)).Last());
            // FileShare.None holds update.lock exclusively, so the Updater cannot take it, and the
            // check must emit that single message and nothing else.
            using (new FileStream(Path.Combine(folder, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                Assert.Equal(new[] { "Update check unavailable or already running. Your current application remains usable." }, Check(folder, Unsigned()));
        }

        [Fact]
        public void OnlyAManualCheckRetriesAFailedVersion()
        {
            string folder = Sandbox.NewFolder(), failed = Path.Combine(folder, "failed-version.txt");
            // The failed version matches the manifest's 9.0.0. An automatic check leaves the file
            // in place, while a manual one with retryFailed set removes it, even though the
            // manifest then fails verification.
            File.WriteAllText(failed, "9.0.0");
            Check(folder, Unsigned());
            Assert.True(File.Exists(failed));
            Check(folder, Unsigned(), true);
            Assert.False(File.Exists(failed));
        }

        [Fact]
        public void EnvelopeMustBeSignedByTheEmbeddedKeyAndSmall()
        {
            Assert.Throws<CryptographicException>(() => Updater.VerifyEnvelope(Unsigned(), new Version("4.4.0")));
            // The padded envelope would fail its signature too, so getting InvalidDataException
            // shows that the size limit is checked before the signature.
            Assert.Throws<InvalidDataException>(() => Updater.VerifyEnvelope(Unsigned() + new string(' ', 32 * 1024), new Version("4.4.0")));
        }

        [Fact]
        public void InstallerMustMatchSizeAndHash()
        {
            string installer = Path.Combine(Sandbox.NewFolder(), "installer.exe");
            byte[] content = new byte[2048];
            // A fixed seed gives the same 2048 bytes on every run.
            new Random(1).NextBytes(content);
            File.WriteAllBytes(installer, content);
            string hash;
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "");
            Updater.VerifyInstaller(installer, new Manifest { bytes = 2048, sha256 = hash.ToUpperInvariant() });
            // One byte short with the right hash gives InvalidDataException. The right size with a
            // wrong hash gives CryptographicException.
            Assert.Throws<InvalidDataException>(() => Updater.VerifyInstaller(installer, new Manifest { bytes = 2047, sha256 = hash }));
            Assert.Throws<CryptographicException>(() => Updater.VerifyInstaller(installer, new Manifest { bytes = 2048, sha256 = new string('0', 64) }));
        }

        [Fact]
        public void AtomicWriteReplacesTheFileWhole()
        {
            string path = Path.Combine(Sandbox.NewFolder(), "ready.json");
            // Writing 4096 characters and then 5 must leave exactly the 5, with no tail from the
            // longer text and no leftover .new file.
            Updater.AtomicWrite(path, new string('x', 4096));
            Updater.AtomicWrite(path, "short");
            Assert.Equal("short", File.ReadAllText(path));
            Assert.False(File.Exists(path + ".new"));
        }
    }
}
