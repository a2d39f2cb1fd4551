using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TorriTec.Launcher {
    internal sealed class ManifestFile {
        /// <summary>Relative to the game folder, with '/' between folders.</summary>
        public string Path;
        public long Size;
        /// <summary>64 lowercase hex digits.</summary>
        public string Sha256;
    }

    /// <summary>manifest.json under the update address: {"files":[{"path","size","sha256"}]}.</summary>
    internal sealed class BootstrapManifest {
        public readonly List<ManifestFile> Files = new List<ManifestFile>();

        public static BootstrapManifest Parse(byte[] body) {
            BootstrapManifest manifest = new BootstrapManifest();
            try {
                foreach (object item in Json.AsArray(Json.AsObject(Json.Parse(Encoding.UTF8.GetString(body)))["files"])) {
                    Dictionary<string, object> map = Json.AsObject(item);
                    ManifestFile file = new ManifestFile { Path = map["path"] as string, Sha256 = map["sha256"] as string };
                    if (!(map["size"] is long) || (file.Size = (long)map["size"]) < 0 || !IsSafePath(file.Path)
                        || file.Sha256 == null || file.Sha256.Length != 64 || file.Sha256.Trim("0123456789abcdef".ToCharArray()).Length != 0)
                        throw new FormatException("A manifest entry is malformed.");
                    manifest.Files.Add(file);
                }
            } catch (FormatException ex) {
                throw new LauncherException("The update manifest is malformed.", ex);
            } catch (KeyNotFoundException ex) {
                throw new LauncherException("The update manifest is malformed.", ex);
            }
            return manifest;
        }

        /// <summary>A relative path that stays inside the game folder.</summary>
        private static bool IsSafePath(string path) {
            if (string.IsNullOrEmpty(path) || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0 || path[0] == '/') return false;
            foreach (string part in path.Split('/'))
                if (part.Length == 0 || part == "." || part == "..") return false;
            return true;
        }
    }

    /// <summary>
    /// Talks to the update server: the manifest, the game files (resumed with HTTP Range into a
    /// ".partial" file and checked by size and sha256) and the endpoint list.
    /// </summary>
    internal sealed class UpdateClient {
        public const string ManifestName = "manifest.json";
        public const string EndpointListName = "endpoints.json";
        private const int TimeoutMs = 30000;
        private const int ReportIntervalMs = 100;

        private readonly LauncherConfig config;
        private readonly Uri baseUrl;
        private readonly string root;

        /// <summary>TLS 1.2 and 1.3 for https update addresses.</summary>
        public static void ConfigureTransport() {
            try {
                ServicePointManager.SecurityProtocol = (SecurityProtocolType)(3072 | 12288);
            } catch (NotSupportedException) {
                ServicePointManager.SecurityProtocol = (SecurityProtocolType)3072;
            }
        }

        public UpdateClient(LauncherConfig config, string root) {
            string address = config.UpdateBaseUrl.EndsWith("/", StringComparison.Ordinal) ? config.UpdateBaseUrl : config.UpdateBaseUrl + "/";
            Uri url;
            if (!Uri.TryCreate(address, UriKind.Absolute, out url) || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
                throw new LauncherException("The update address is not an http or https URL.");
            // Plain http is refused unless launcher.ini allows it.
            if (url.Scheme == Uri.UriSchemeHttp && !config.AllowInsecureTransport)
                throw new LauncherException(LauncherText.Pick(
                    "Адрес обновлений должен использовать https (http разрешает allowinsecuretransport=1 в launcher.ini).",
                    "The update address must use https (allowinsecuretransport=1 in launcher.ini allows http)."));
            this.config = config;
            baseUrl = url;
            this.root = root;
        }

        public BootstrapManifest FetchBootstrapManifest(CancellationToken cancel) {
            return BootstrapManifest.Parse(Fetch(ManifestName, cancel));
        }

        /// <summary>Downloads every file of the manifest into the root.</summary>
        public void InstallBootstrap(BootstrapManifest manifest, Action<UpdateProgress> report, CancellationToken cancel) {
            Download(manifest.Files, report, cancel);
        }

        /// <summary>The files whose local copy is missing or differs in size or sha256.</summary>
        public List<ManifestFile> Changed(BootstrapManifest manifest) {
            List<ManifestFile> changed = new List<ManifestFile>();
            foreach (ManifestFile file in manifest.Files) {
                string target = Target(file);
                if (!File.Exists(target) || new FileInfo(target).Length != file.Size || Sha256Of(target) != file.Sha256)
                    changed.Add(file);
            }
            return changed;
        }

        /// <summary>
        /// A file whose hash does not match is fetched once more from the start; a second mismatch
        /// fails the whole download.
        /// </summary>
        public void Download(IList<ManifestFile> files, Action<UpdateProgress> report, CancellationToken cancel) {
            long totalSize = 0, finished = 0;
            foreach (ManifestFile file in files) totalSize += file.Size;
            Stopwatch clock = Stopwatch.StartNew();
            long lastReport = -ReportIntervalMs;
            for (int index = 0; index < files.Count; index++) {
                ManifestFile file = files[index];
                Action<long> written = delegate(long done) {
                    if (report == null || (done < file.Size && clock.ElapsedMilliseconds - lastReport < ReportIntervalMs)) return;
                    lastReport = clock.ElapsedMilliseconds;
                    report(new UpdateProgress { FileName = file.Path, FileIndex = index + 1, FileCount = files.Count,
                        FileDone = done, FileSize = file.Size, TotalDone = finished + done, TotalSize = totalSize });
                };
                if (DownloadFile(file, written, cancel) == RangeResult.HashMismatch
                    && DownloadFile(file, written, cancel) == RangeResult.HashMismatch)
                    throw new LauncherException(string.Format(CultureInfo.InvariantCulture, LauncherText.Pick(
                        "Файл {0} не совпадает с манифестом обновления.", "The downloaded file {0} does not match the update manifest."), file.Path));
                Place(Target(file) + ".partial", Target(file));
                written(file.Size);
                finished += file.Size;
            }
        }

        /// <summary>
        /// Fetches one file into its ".partial" copy, asking for the missing tail when part of it is
        /// already there, and checks it. A mismatching partial is dropped.
        /// </summary>
        internal RangeResult DownloadFile(ManifestFile file, Action<long> written, CancellationToken cancel) {
            string partial = Target(file) + ".partial";
            Directory.CreateDirectory(Path.GetDirectoryName(partial));
            long have = File.Exists(partial) ? new FileInfo(partial).Length : -1;
            if (have > file.Size) {
                File.Delete(partial);
                have = -1;
            }
            RangeResult result = RangeResult.Succeeded;
            if (have < file.Size) {
                HttpWebRequest request = Request(file.Path);
                if (have > 0) request.AddRange(have);
                using (cancel.Register(request.Abort))
                using (HttpWebResponse response = Respond(request, cancel)) {
                    bool whole = response.StatusCode != HttpStatusCode.PartialContent;
                    if (have > 0 && whole) result = RangeResult.FallbackSingleStream;
                    long done = whole ? 0 : have;
                    byte[] buffer = new byte[65536];
                    try {
                        using (Stream input = response.GetResponseStream())
                        using (FileStream output = new FileStream(partial, whole ? FileMode.Create : FileMode.Append, FileAccess.Write)) {
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                                cancel.ThrowIfCancellationRequested();
                                output.Write(buffer, 0, read);
                                done += read;
                                written(done);
                            }
                        }
                    } catch (WebException) {
                        cancel.ThrowIfCancellationRequested();
                        throw;
                    } catch (IOException) {
                        cancel.ThrowIfCancellationRequested();
                        throw;
                    }
                }
            }
            if (new FileInfo(partial).Length != file.Size || Sha256Of(partial) != file.Sha256) {
                File.Delete(partial);
                return RangeResult.HashMismatch;
            }
            return result;
        }

        /// <summary>
        /// A fresh list from the update server, else the cached copy while it is unexpired, else
        /// the configured address; the reason says why.
        /// </summary>
        public EndpointResolution ResolveEndpoints() {
            string cache = Path.Combine(root, FirstRun.StateDirectoryName, EndpointListName);
            string problem;
            try {
                byte[] body = Fetch(EndpointListName, CancellationToken.None);
                EndpointList list = Fresh(EndpointList.Parse(body));
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(cache));
                    File.WriteAllBytes(cache, body);
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
                return new EndpointResolution { List = list, Source = EndpointSource.SignedList, Reason = "fresh list from the update server" };
            } catch (WebException ex) {
                problem = "update server: " + ex.Message;
            } catch (LauncherException ex) {
                problem = "update server: " + ex.Message;
            }
            try {
                if (!File.Exists(cache)) throw new LauncherException("no cached list");
                EndpointList cached = Fresh(EndpointList.Parse(File.ReadAllBytes(cache)));
                return new EndpointResolution { List = cached, Source = EndpointSource.LastKnownGood, Reason = problem + "; cached list still valid" };
            } catch (LauncherException ex) {
                problem += "; cache: " + ex.Message;
            } catch (IOException ex) {
                problem += "; cache: " + ex.Message;
            }
            return new EndpointResolution { List = EndpointList.Fallback(config), Source = EndpointSource.Fallback, Reason = problem + "; using launcher.ini" };
        }

        private static EndpointList Fresh(EndpointList list) {
            if (list.ExpiresUtc <= DateTime.UtcNow) throw new LauncherException("The endpoint list has expired.");
            return list;
        }

        internal byte[] Fetch(string path, CancellationToken cancel) {
            HttpWebRequest request = Request(path);
            using (cancel.Register(request.Abort))
            using (HttpWebResponse response = Respond(request, cancel))
            using (Stream input = response.GetResponseStream())
            using (MemoryStream body = new MemoryStream()) {
                input.CopyTo(body);
                return body.ToArray();
            }
        }

        private HttpWebRequest Request(string path) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(baseUrl, path));
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            return request;
        }

        private static HttpWebResponse Respond(HttpWebRequest request, CancellationToken cancel) {
            try {
                return (HttpWebResponse)request.GetResponse();
            } catch (WebException) {
                cancel.ThrowIfCancellationRequested();
                throw;
            }
        }

        private string Target(ManifestFile file) {
            return Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// The running launcher cannot be overwritten on Windows, so it is moved aside to ".old",
        /// which the next start deletes.
        /// </summary>
        private static void Place(string partial, string target) {
            if (File.Exists(target)) {
                string running = Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (string.Equals(Path.GetFullPath(target), running, StringComparison.OrdinalIgnoreCase)) {
                    if (File.Exists(target + ".old")) File.Delete(target + ".old");
                    File.Move(target, target + ".old");
                } else {
                    File.Delete(target);
                }
            }
            File.Move(partial, target);
        }

        internal static string Sha256Of(string path) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path)) {
                StringBuilder hex = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(stream)) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }
    }
}
