/*
 * Tests ReleaseInstaller, mostly with an instance built from three delegates: one opens a URI as a
 * stream, one answers whether a file is signed and one performs the install. The instance fields
 * choose the bytes served and the signature answer. They also record the order of callbacks and
 * any Zone.Identifier content that arrives with the setup. The Run helper checks that no
 * desk-web-setup-* temporary folder remains, whether the run succeeds or throws. The later tests
 * use the parameterless constructor, the private OpenHttps through reflection, and
 * Authenticode.IsExpectedPublisher, driven by environment variables and by files under stubs/out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The tests share the temporary folder, the environment and the stand-in server, so they run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeskWebInstaller.Tests {
    public class ReleaseInstallerTests {
        private const string Folder = "https://downloads.example/desk/artefact/win/";
        private static readonly byte[] Package = Encoding.ASCII.GetBytes("stand-in package");
        private readonly List<string> calls = new List<string>();
        /// <summary>
        /// Returned for every URI except the manifest; some tests replace it with a short, long or
        /// altered copy.
        /// </summary>
        private byte[] served = Package;
        private bool signed = true;
        /// <summary>
        /// Stays null unless the install delegate finds a Zone.Identifier beside the setup file.
        /// </summary>
        private string mark;

        // Runs the installer and checks that its temporary folder is gone afterwards.
        private void Run(ReleaseInstaller installer, CancellationToken cancellation = default(CancellationToken),
                Action<long, long> progress = null) {
            // The comparison sits in finally so that it also runs when Run throws; if it fails
            // there, its assertion replaces the original exception.
            string[] before = Directory.GetDirectories(Path.GetTempPath(), "desk-web-setup-*");
            try {
                installer.Run(progress ?? ((done, total) => { }), () => calls.Add("checking"),
                    () => calls.Add("installing"), cancellation);
            } finally {
                Assert.Equal(before, Directory.GetDirectories(Path.GetTempPath(), "desk-web-setup-*"));
            }
        }

        // An installer that reads the manifest and the package from memory.
        private ReleaseInstaller FromMemory(string key = null, object value = null) {
            // The manifest matches Package: sha256 is the uppercase hex of its SHA-256 with the
            // dashes removed, and size is its length, 16 bytes.
            var data = new Dictionary<string, object> {
                { "product", "Artefact" }, { "brand", "artefact" }, { "version", "1.2.3" },
                { "platform", "win" }, { "exe", "Artefact-Setup-1.2.3.exe" },
                { "url", Folder + "Artefact-Setup-1.2.3.exe" },
                { "sha256", BitConverter.ToString(SHA256.Create().ComputeHash(Package)).Replace("-", "") },
                { "size", Package.Length } };
            // Overrides or adds a single key, so that each refusal test breaks just one field.
            if (key != null)
                data[key] = value;
            byte[] manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(data));
            return new ReleaseInstaller(
                uri => new MemoryStream(uri.AbsoluteUri == Folder + "latest.json" ? manifest : served),
                path => signed,
                path => {
                    // The setup must hold exactly the Package bytes, which proves the download was
                    // written out unchanged.
                    Assert.Equal(Package, File.ReadAllBytes(path));
                    calls.Add("install");
                    // Under Linux the mark is a file beside the setup; it goes here, as the stream
                    // goes with the setup on Windows.
                    if (File.Exists(path + ":Zone.Identifier")) {
                        mark = File.ReadAllText(path + ":Zone.Identifier");
                        File.Delete(path + ":Zone.Identifier");
                    }
                });
        }

        [Fact]
        public void GoodReleaseIsInstalled() {
            Run(FromMemory());
            Assert.Equal(new[] { "checking", "installing", "install" }, calls);
            Assert.Null(mark);
        }

        [Fact]
        public void OwnMarkOfTheWebIsPassedOnToTheSetup() {
            // Gives the installer's own assembly a Zone.Identifier, which the test then expects to
            // find with the setup.
            string own = typeof(ReleaseInstaller).Assembly.Location + ":Zone.Identifier";
            File.WriteAllText(own, "[ZoneTransfer]\r\nZoneId=3\r\n");
            try {
                Run(FromMemory());
                Assert.Equal("[ZoneTransfer]\r\nZoneId=3\r\n", mark);
            } finally {
                File.Delete(own);
            }
        }

        [Theory]
        [InlineData("version", "01.2.3")]
        [InlineData("brand", "Artefact")]
        [InlineData("product", "artefact")]
        [InlineData("platform", "mac")]
        [InlineData("exe", "Artefact-Setup-1.2.4.exe")]
        [InlineData("url", "https://downloads.example/desk/Artefact-Setup-1.2.3.exe")]
        [InlineData("sha256", "abc")]
        [InlineData("size", "16")]
        [InlineData("size", 4294967297L)]
        public void ManifestBreakingARuleIsRefused(string key, object value) {
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => Run(FromMemory(key, value)));
            Assert.Equal("Invalid stable Windows release", error.Message);
            // Nothing is recorded, so the refusal happens before the checking callback.
            Assert.Empty(calls);
        }

        [Theory]
        [InlineData("short", "Incomplete package")]
        [InlineData("long", "Response exceeds its expected size")]
        [InlineData("hash", "Package verification failed")]
        [InlineData("unsigned", "Package verification failed")]
        public void PackageThatDoesNotVerifyIsNotInstalled(string fault, string message) {
            // The short package drops the last byte (15 bytes) and the long one appends a zero
            // (17). The hash case keeps all 16 bytes but changes the case of the last letter, so
            // only the hash check can catch it.
            served = fault == "short" ? Package.Take(Package.Length - 1).ToArray()
                : fault == "long" ? Package.Concat(new byte[1]).ToArray()
                : fault == "hash" ? Encoding.ASCII.GetBytes("stand-in packagE") : Package;
            signed = fault != "unsigned";
            // ThrowsAny accepts any exception type; only the message is compared.
            Assert.Equal(message, Assert.ThrowsAny<Exception>(() => Run(FromMemory())).Message);
            Assert.DoesNotContain("install", calls);
        }

        [Fact]
        public void CancelDuringTheDownloadInstallsNothing() {
            using (CancellationTokenSource cancellation = new CancellationTokenSource()) {
                Assert.Throws<OperationCanceledException>(
                    () => Run(FromMemory(), cancellation.Token, (done, total) => cancellation.Cancel()));
            }
            Assert.Empty(calls);
        }

        // The tests below run the program's own parts against the stand-ins of stubs/run.sh.
        [Theory]
        [InlineData(null, null)]
        [InlineData("3", "Installer did not finish")]
        public void LatestReleaseRunsAndAFailingSetupIsReported(string exitCode, string error) {
            string record = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("ARTEFACT_SETUP_RECORD", record);
            // With no exit code set, no error is expected; with 3, Run must fail with "Installer
            // did not finish".
            Environment.SetEnvironmentVariable("ARTEFACT_SETUP_EXIT", exitCode);
            try {
                Assert.Equal(error, Record.Exception(() => Run(new ReleaseInstaller()))?.Message);
                Assert.EndsWith("Artefact-Setup-1.0.0.exe" + Environment.NewLine, File.ReadAllText(record));
                // No "install" appears because the parameterless constructor uses its own install
                // step, not this test's delegate.
                Assert.Equal(new[] { "checking", "installing" }, calls);
            } finally {
                Environment.SetEnvironmentVariable("ARTEFACT_SETUP_EXIT", null);
                File.Delete(record);
            }
        }

        [Theory]
        [InlineData("https://downloads.example/desk/artefact/win/latest.json", 5, "\"brand\": \"artefact\"")]
        [InlineData("https://downloads.example/desk/artefact/win/latest.json", 6, "Too many release redirects")]
        [InlineData("http://downloads.example/desk/artefact/win/latest.json", 1, "Unsafe release redirect")]
        [InlineData("https://downloads.example:444/desk/artefact/win/latest.json", 1, "Unsafe release redirect")]
        [InlineData("https://user@downloads.example/desk/artefact/win/latest.json", 1, "Unsafe release redirect")]
        public void RedirectsAreFollowedOnlyWithinTheRules(string target, int redirects, string answer) {
            // Wraps the target once per redirect: five hops still reach the manifest, and a sixth
            // gives "Too many release redirects".
            for (int i = 0; i < redirects; i++)
                target = "https://downloads.example/redirect?" + Uri.EscapeDataString(target);
            // OpenHttps is private and static. Reflection wraps its exceptions in
            // TargetInvocationException, so the expected message is read from InnerException.
            MethodInfo open = typeof(ReleaseInstaller).GetMethod("OpenHttps", BindingFlags.NonPublic | BindingFlags.Static);
            try {
                using (StreamReader reader = new StreamReader((Stream)open.Invoke(null, new object[] { new Uri(target) })))
                    Assert.Contains(answer, reader.ReadToEnd());
            } catch (TargetInvocationException ex) {
                Assert.Equal(answer, ex.InnerException.Message);
            }
        }

        [Theory]
        [InlineData("www/desk/artefact/win/Artefact-Setup-1.0.0.exe", true)]
        [InlineData("other.exe", false)]
        [InlineData("unsigned.exe", false)]
        public void OnlyTheExpectedPublisherIsAccepted(string file, bool expected) {
            // Climbs four levels from the test output folder to reach stubs/out.
            string stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/out");
            Assert.Equal(expected, Authenticode.IsExpectedPublisher(Path.Combine(stubs, file)));
        }
    }
}
