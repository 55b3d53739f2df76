/*
 * Fetches a JSON release manifest from a fixed folder, checks every field against strict
 * expectations, then streams the named installer into a new temporary folder under a size cap
 * while reporting progress. The downloaded file is then hashed with SHA-256, compared with the
 * manifest's hash and size, passed to the publisher check, marked through DownloadMark using the
 * running assembly's location, and launched. The file and folder are removed afterwards whatever
 * the outcome. Network access, publisher checking and launching are constructor delegates, so they
 * can be replaced; the parameterless constructor wires HTTPS, Authenticode and a shell launch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace DeskWebInstaller {
    // Downloads one stable Windows release, verifies it, and runs its installer.
    internal sealed class ReleaseInstaller {
        internal const string Product = "Artefact";
        internal const string Brand = "artefact";
        internal const string Origin = "https://downloads.example";
        internal const string Publisher = "Jamie Sample";
        private const string ReleasePath = Origin + "/desk/artefact/win/";
        /// <summary>
        /// Caps the manifest at 524,288 bytes and also serves as the serializer's MaxJsonLength.
        /// </summary>
        private const int ManifestLimit = 512 * 1024;
        /// <summary>
        /// Long literals are needed here because 4 GiB is 4,294,967,296, which is beyond int range.
        /// </summary>
        private const long PackageLimit = 4L * 1024L * 1024L * 1024L;
        private readonly Func<Uri, Stream> open;
        private readonly Func<string, bool> verifyPublisher;
        private readonly Action<string> install;

        internal ReleaseInstaller() : this(OpenHttps, Authenticode.IsExpectedPublisher, Install) {
        }

        internal ReleaseInstaller(Func<Uri, Stream> open, Func<string, bool> verifyPublisher, Action<string> install) {
            this.open = open;
            this.verifyPublisher = verifyPublisher;
            this.install = install;
        }

        private sealed class Release {
            internal string File;
            internal string Hash;
            internal long Size;
            internal Uri Uri;
        }

        /// <summary>
        /// Callbacks fire in order: progress during download, checking once before verification,
        /// installing just before launch. Cancellation is checked before the manifest, before the
        /// download, on every Copy chunk and before marking, but not once the installer is running.
        /// </summary>
        internal void Run(Action<long, long> progress, Action checking, Action installing,
                CancellationToken cancellation) {
            cancellation.ThrowIfCancellationRequested();
            Release release = ReadRelease(cancellation);
            cancellation.ThrowIfCancellationRequested();
            // The GUID in "N" format gives each run a fresh 32-hex-character folder, and CreateNew
            // below fails rather than reuse an existing file.
            string folder = Path.Combine(Path.GetTempPath(), "desk-web-setup-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(folder, release.File);
            Directory.CreateDirectory(folder);
            try {
                progress(0, release.Size);
                using (Stream input = open(release.Uri))
                using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    // Copy only enforces the upper bound, so this test catches a short stream,
                    // such as 900 bytes arriving against a declared 1000.
                    if (Copy(input, output, release.Size, progress, cancellation) != release.Size)
                        throw new IOException("Incomplete package");
                }
                checking();
                // The file is reopened read-only with FileShare.Read, so other writers are refused
                // while hashing. Because the install runs inside this using block, the handle
                // stays held until the installer exits.
                using (FileStream output = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 hash = SHA256.Create()) {
                    // BitConverter yields hyphen-separated uppercase pairs. Stripping the hyphens
                    // leaves 64 hex characters, which are compared case-insensitively with the
                    // manifest value.
                    string actual = BitConverter.ToString(hash.ComputeHash(output)).Replace("-", "");
                    if (output.Length != release.Size || !string.Equals(actual, release.Hash,
                            StringComparison.OrdinalIgnoreCase) || !verifyPublisher(path))
                        throw new InvalidDataException("Package verification failed");
                    cancellation.ThrowIfCancellationRequested();
                    DownloadMark.Apply(Assembly.GetExecutingAssembly().Location, path);
                    installing();
                    install(path);
                }
            } finally {
                // Cleanup failures are swallowed so they cannot replace an exception from the try
                // block. Directory.Delete removes only an empty folder.
                try {
                    File.Delete(path);
                    Directory.Delete(folder);
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
            }
        }

        /// <summary>
        /// Missing or non-string fields read as "", so they fail the checks below instead of
        /// throwing. Size counts only if the serializer produced an int or long; anything else
        /// becomes 0, which is rejected. For example, version "1.2.3" requires exe
        /// "Artefact-Setup-1.2.3.exe" and a url of ReleasePath plus that name. "01.2.3" fails
        /// because of the leading zero. The platform may be empty, "win" or "windows".
        /// </summary>
        private Release ReadRelease(CancellationToken cancellation) {
            using (Stream input = open(new Uri(ReleasePath + "latest.json"))) {
                using (MemoryStream memory = new MemoryStream()) {
                    Copy(input, memory, ManifestLimit, null, cancellation);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    serializer.MaxJsonLength = ManifestLimit;
                    serializer.RecursionLimit = 16;
                    var data = serializer.Deserialize<Dictionary<string, object>>(
                        Encoding.UTF8.GetString(memory.ToArray()));
                    string version = ReadString(data, "version");
                    string platform = ReadString(data, "platform");
                    string file = ReadString(data, "exe");
                    string url = ReadString(data, "url");
                    string hash = ReadString(data, "sha256");
                    object declared;
                    long size = data != null && data.TryGetValue("size", out declared) &&
                        (declared is int || declared is long) ? Convert.ToInt64(declared) : 0;
                    if (!Regex.IsMatch(version, @"\A(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\z")
                            || ReadString(data, "brand") != Brand || ReadString(data, "product") != Product
                            || (platform != "" && platform != "win" && platform != "windows")
                            || file != "Artefact-Setup-" + version + ".exe" || url != ReleasePath + file
                            || !Regex.IsMatch(hash, @"\A[0-9a-fA-F]{64}\z") || size <= 0 || size > PackageLimit)
                        throw new InvalidDataException("Invalid stable Windows release");
                    return new Release { File = file, Hash = hash, Size = size, Uri = new Uri(url) };
                }
            }
        }

        /// <summary>
        /// Returns "" for a null dictionary, an absent key or a non-string value, so callers can
        /// compare without null checks.
        /// </summary>
        private static string ReadString(Dictionary<string, object> values, string key) {
            object value;
            if (values == null || !values.TryGetValue(key, out value)) return "";
            return value as string ?? "";
        }

        /// <summary>
        /// Returns the number of bytes copied and throws as soon as the running total exceeds the
        /// limit, before the excess chunk is written. Progress fires only when the whole percentage
        /// of the limit rises, so there are at most 100 calls. For example, with a limit of 1000, a
        /// total of 15 reports at 1 percent.
        /// </summary>
        private static long Copy(Stream input, Stream output, long limit, Action<long, long> progress,
                CancellationToken cancellation) {
            byte[] buffer = new byte[128 * 1024];
            long total = 0;
            int previous = 0;
            while (true) {
                cancellation.ThrowIfCancellationRequested();
                int read = input.Read(buffer, 0, buffer.Length);
                if (read == 0)
                    return total;
                total += read;
                if (total > limit) throw new InvalidDataException("Response exceeds its expected size");
                output.Write(buffer, 0, read);
                // With total at most 4 GiB, 100 * total stays well within long range.
                int percent = (int)(100 * total / limit);
                if (progress != null && percent > previous) {
                    progress(total, limit);
                    previous = percent;
                }
            }
        }

        /// <summary>
        /// Follows redirects by hand: up to six requests, meaning the first plus five redirects,
        /// and every hop must be HTTPS on the default port with no user info. Only listed redirect
        /// codes with a Location header are followed. A relative Location is resolved against the
        /// current uri.
        /// </summary>
        private static Stream OpenHttps(Uri uri) {
            bool latest = uri.AbsoluteUri == ReleasePath + "latest.json";
            for (int redirect = 0; redirect <= 5; redirect++) {
                if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length != 0)
                    throw new InvalidDataException("Unsafe release redirect");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.AllowAutoRedirect = false;
                // 15 seconds applies both to getting the response and to each read of its stream.
                request.Timeout = request.ReadWriteTimeout = 15000;
                if (latest)
                    request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                HttpWebResponse response;
                try {
                    response = (HttpWebResponse)request.GetResponse();
                } catch (WebException ex) {
                    if (ex.Response != null)
                        ex.Response.Dispose();
                    throw;
                }
                // The stream is returned undisposed; the caller's using block closes it.
                if (response.StatusCode == HttpStatusCode.OK)
                    return response.GetResponseStream();
                using (response) {
                    int status = (int)response.StatusCode;
                    string location = response.Headers[HttpResponseHeader.Location];
                    if ((status != 301 && status != 302 && status != 303 && status != 307 && status != 308)
                            || string.IsNullOrEmpty(location) || !Uri.TryCreate(uri, location, out uri))
                        throw new InvalidDataException("Unexpected release response");
                }
            }
            throw new InvalidDataException("Too many release redirects");
        }

        /// <summary>
        /// Launches through the shell from the file's own folder, waits for exit, and treats a
        /// missing process or a nonzero exit code as failure.
        /// </summary>
        private static void Install(string path) {
            ProcessStartInfo info = new ProcessStartInfo(path);
            info.UseShellExecute = true;
            info.WorkingDirectory = Path.GetDirectoryName(path);
            using (Process process = Process.Start(info)) {
                if (process == null) throw new IOException("Installer did not start");
                process.WaitForExit();
                if (process.ExitCode != 0) throw new IOException("Installer did not finish");
            }
        }
    }
}
