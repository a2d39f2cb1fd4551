/*
 * Shared building blocks for the launcher windows: failure and backend-answer types, a JSON
 * reader, endpoint probing and selection, website news, UI language, colours, clickable areas,
 * embedded art and progress text. Json.Parse turns backend and website text into plain
 * dictionaries, lists and longs, which WebsiteNews.Fetch reads through AsArray and AsObject.
 * EndpointChooser asks GameTlsRelay to probe each endpoint and returns the winner together with
 * how it answered. UpdateProgressText copies the raw counts from an update and adds localised
 * texts, so LauncherText.Select has to run before the first snapshot is shown in the chosen
 * language.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;

namespace TorriTec.Launcher {
    /// <summary>
    /// Thrown for launcher-level failures such as missing embedded art; the two-argument form keeps
    /// the underlying exception as InnerException.
    /// </summary>
    internal sealed class LauncherException : Exception {
        public LauncherException(string message) : base(message) { }
        public LauncherException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// JSON reading: objects come back as Dictionary&lt;string, object&gt;, arrays as
    /// List&lt;object&gt; and whole numbers boxed as long. Anything malformed throws FormatException.
    /// </summary>
    internal static class Json {
        /// <summary>
        /// Errors from JavaScriptSerializer are rethrown as FormatException, so callers catch one
        /// exception type for bad input.
        /// </summary>
        public static object Parse(string text) {
            object raw;
            try {
                raw = new JavaScriptSerializer().DeserializeObject(text);
            } catch (ArgumentException ex) {
                throw new FormatException("Malformed JSON.", ex);
            } catch (InvalidOperationException ex) {
                throw new FormatException("Malformed JSON.", ex);
            }
            // The serializer's raw tree is rebuilt so every caller sees the same shapes described
            // above, whatever the serializer produced.
            return Normalize(raw);
        }

        /// <summary>
        /// Rebuilds the tree recursively; the order of the checks below matters because
        /// dictionaries and strings are both IEnumerable.
        /// </summary>
        private static object Normalize(object value) {
            IDictionary<string, object> map = value as IDictionary<string, object>;
            if (map != null) {
                // The copy uses ordinal keys, so lookups such as row["date"] are case-sensitive
                // and independent of culture.
                Dictionary<string, object> copy = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, object> pair in map) copy[pair.Key] = Normalize(pair.Value);
                return copy;
            }
            // Strings are returned before the IEnumerable test; otherwise a string would be taken
            // apart into a list of its characters. Null passes through unchanged.
            if (value is string || value == null) return value;
            // Any other sequence, such as the serializer's array type, becomes a List<object> with
            // each element normalised in turn.
            IEnumerable list = value as IEnumerable;
            if (list != null) {
                List<object> items = new List<object>();
                foreach (object item in list) items.Add(Normalize(item));
                return items;
            }
            // Small whole numbers are widened to long, so 5 and 5000000000 both come back as long
            // and callers need only one cast.
            if (value is int) return (long)(int)value;
            return value;
        }

        /// <summary>
        /// Both casts use exact types, so they only accept values that came through Parse; anything
        /// else throws FormatException.
        /// </summary>
        public static Dictionary<string, object> AsObject(object value) {
            Dictionary<string, object> map = value as Dictionary<string, object>;
            if (map == null) throw new FormatException("A JSON object was expected.");
            return map;
        }

        public static List<object> AsArray(object value) {
            List<object> list = value as List<object>;
            if (list == null) throw new FormatException("A JSON array was expected.");
            return list;
        }
    }

    /// <summary>
    /// RttMs stays -1 unless a timed connection succeeded; UsedTls stays false unless a TLS
    /// handshake was made.
    /// </summary>
    internal sealed class EndpointProbeResult {
        public bool Reachable;
        public bool UsedTls;
        public int RttMs = -1;
    }

    internal static class EndpointChooser {
        public const int DirectProbeTimeoutMs = 3000;

        /// <summary>
        /// A plain TCP connect with a 3 second limit; a null endpoint or a failed connect returns
        /// an unreachable result with RttMs -1.
        /// </summary>
        public static EndpointProbeResult DirectProbe(GameEndpoint endpoint) {
            EndpointProbeResult outcome = new EndpointProbeResult();
            int rttMs;
            if (endpoint != null && GameServerAvailability.TryConnectTimed(endpoint.Host, endpoint.Port, DirectProbeTimeoutMs, out rttMs)) {
                outcome.Reachable = true;
                outcome.RttMs = rttMs;
            }
            return outcome;
        }

        /// <summary>
        /// The preferred endpoint when the list has it; else the reachable endpoint with the lowest
        /// round trip, the higher weight breaking ties; else the heaviest endpoint. probe says how
        /// the chosen endpoint answered (UsedTls only after a TLS handshake).
        /// </summary>
        public static GameEndpoint Choose(EndpointList list, RoutePreference preference, out EndpointProbeResult probe) {
            GameEndpoint best = null;
            // Starts as unreachable with RttMs -1; on an empty list this is what probe holds when
            // null is returned.
            probe = new EndpointProbeResult();
            // A fixed route that the list contains wins without probing the others, and is
            // returned even when its probe shows it unreachable.
            foreach (GameEndpoint endpoint in list.Endpoints) {
                if (!preference.IsAuto && endpoint.Id == preference.RouteId) {
                    probe = GameTlsRelay.ProbeEndpoint(endpoint, preference.UseTls);
                    return endpoint;
                }
            }
            // Every endpoint is probed in turn, so the worst case is the sum of all probe times.
            foreach (GameEndpoint endpoint in list.Endpoints) {
                EndpointProbeResult result = GameTlsRelay.ProbeEndpoint(endpoint, preference.UseTls);
                // Example: A reachable in 40 ms with weight 1, then B reachable in 40 ms with
                // weight 2, then C unreachable with weight 9; B replaces A on the weight
                // tie-break, and C never replaces a reachable choice. Among unreachable endpoints
                // only weight decides.
                bool better = best == null
                    || (result.Reachable && !probe.Reachable)
                    || (result.Reachable == probe.Reachable && result.Reachable && result.RttMs < probe.RttMs)
                    || (result.Reachable == probe.Reachable && (!result.Reachable || result.RttMs == probe.RttMs) && endpoint.Weight > best.Weight);
                if (better) {
                    best = endpoint;
                    probe = result;
                }
            }
            // Null only when the list has no endpoints.
            return best;
        }
    }

    internal sealed class NewsItem {
        public string Date;
        public string Title;
    }

    internal static class WebsiteNews {
        /// <summary>The default website address; launcher.ini's websiteurl replaces it.</summary>
        public const string SiteRoot = "https://www.example.com/";
        public const string FileName = "news.json";

        /// <summary>news.json under the website address: [{"date":"12.12","title":"..."}].</summary>
        public static List<NewsItem> Fetch(string websiteUrl) {
            // The trailing slash matters: without it, new Uri(site, FileName) would replace the
            // last path segment of the site address instead of appending news.json under it.
            Uri site = new Uri(websiteUrl.EndsWith("/", StringComparison.Ordinal) ? websiteUrl : websiteUrl + "/");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(site, FileName));
            // 10000 ms, a 10 second limit for the request; failures surface as WebException from
            // GetResponse.
            request.Timeout = 10000;
            string text;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                text = reader.ReadToEnd();
            List<NewsItem> news = new List<NewsItem>();
            // A top level that is not an array, or an element that is not an object, throws
            // FormatException; a missing "date" or "title" key throws KeyNotFoundException.
            foreach (object item in Json.AsArray(Json.Parse(text))) {
                Dictionary<string, object> row = Json.AsObject(item);
                // Convert.ToString turns a JSON null into an empty string and a number into its
                // invariant text, so a date written as a number still displays.
                news.Add(new NewsItem { Date = Convert.ToString(row["date"], CultureInfo.InvariantCulture), Title = Convert.ToString(row["title"], CultureInfo.InvariantCulture) });
            }
            return news;
        }
    }

    /// <summary>The launcher's own chrome is Russian or English.</summary>
    internal static class LauncherText {
        /// <summary>
        /// False until Select runs, so the launcher speaks English by default.
        /// </summary>
        public static bool Russian { get; private set; }

        /// <summary>
        /// Only the exact lowercase code "ru" selects Russian; every other value, including null,
        /// selects English.
        /// </summary>
        public static void Select(string code) {
            Russian = code == "ru";
        }

        public static string Pick(string russian, string english) {
            return Russian ? russian : english;
        }
    }

    internal static class Palette {
        public static readonly Color Label = Color.FromArgb(232, 200, 128);
        public static readonly Color Value = Color.FromArgb(224, 218, 200);
        public static readonly Color Error = Color.FromArgb(240, 110, 90);
        public static readonly Color NewsTitle = Color.FromArgb(240, 226, 186);
        public static readonly Color LinkHover = Color.FromArgb(255, 230, 160);
        public static readonly Color BarBottom = Color.FromArgb(120, 92, 48);
        public static readonly Color Link = Color.FromArgb(214, 176, 96);
        public static readonly Color Menu = Color.FromArgb(28, 22, 16);
        public static readonly Color Disabled = Color.FromArgb(96, 88, 76);
    }

    /// <summary>A painted, clickable area of a borderless window.</summary>
    internal sealed class Hotspot {
        public Rectangle Bounds;
        public Action Click;
        public bool Pressed;
        public bool Hover;
        public bool Enabled = true;

        /// <summary>
        /// A disabled hotspot never contains any point, so hover and click handling pass it by
        /// without checking Enabled themselves.
        /// </summary>
        public bool Contains(Point point) {
            return Enabled && Bounds.Contains(point);
        }
    }

    /// <summary>The window art, embedded in the executable under "Art.".</summary>
    internal sealed class Skin : IDisposable {
        public Icon App;
        public Image InstallerBackground;
        public Image LauncherBackground;
        public Image CloseNormal;
        public Image CloseHover;
        public Image BarTrough;
        public Image BarFill;

        /// <summary>
        /// Every asset is required: the first missing resource throws LauncherException and no Skin
        /// is returned.
        /// </summary>
        public static Skin Load() {
            Skin skin = new Skin();
            skin.App = LoadIcon("app.ico");
            skin.InstallerBackground = LoadImage("installer.png");
            skin.LauncherBackground = LoadImage("launcher.png");
            skin.CloseNormal = LoadImage("close.png");
            skin.CloseHover = LoadImage("close-hover.png");
            skin.BarTrough = LoadImage("bar-trough.png");
            skin.BarFill = LoadImage("bar-fill.png");
            return skin;
        }

        internal static Image LoadImage(string name) {
            // The stream has to stay open for the image's lifetime, so the bitmap is copied.
            using (Stream stream = Open(name))
            using (Image image = Image.FromStream(stream))
                return new Bitmap(image);
        }

        internal static Icon LoadIcon(string name) {
            using (Stream stream = Open(name))
                return new Icon(stream);
        }

        private static Stream Open(string name) {
            // Resource names are the file names under the "Art." prefix, so "close.png" is looked
            // up as "Art.close.png".
            Stream stream = typeof(Skin).Assembly.GetManifestResourceStream("Art." + name);
            if (stream == null) throw new LauncherException("Missing launcher art: " + name);
            return stream;
        }

        /// <summary>
        /// Null fields are skipped, so Dispose works on a skin whose fields were not all set;
        /// images from Skin.LoadImage that MacroSkin caches are separate objects and are not
        /// released here.
        /// </summary>
        public void Dispose() {
            foreach (IDisposable part in new IDisposable[] { App, InstallerBackground, LauncherBackground, CloseNormal, CloseHover, BarTrough, BarFill })
                if (part != null) part.Dispose();
        }
    }

    /// <summary>
    /// A snapshot of an install or update: the raw counts from UpdateClient, and the texts and
    /// fractions that UpdateProgressText.LocalizedProgress fills in for the windows.
    /// </summary>
    internal sealed class UpdateProgress {
        public string Stage = "";
        public string FileName = "";
        public int FileIndex;
        public int FileCount;
        public long FileDone;
        public long FileSize;
        public long TotalDone;
        public long TotalSize;
        public string CurrentText = "";
        public double CurrentFraction;
        public string TotalText = "";
        public double TotalFraction;
    }

    internal static class UpdateProgressText {
        /// <summary>
        /// Returns a new snapshot instead of changing raw, so the updater's counts stay untouched
        /// while the copy is shown.
        /// </summary>
        public static UpdateProgress LocalizedProgress(UpdateProgress raw) {
            UpdateProgress shown = new UpdateProgress {
                Stage = raw.Stage, FileName = raw.FileName, FileIndex = raw.FileIndex, FileCount = raw.FileCount,
                FileDone = raw.FileDone, FileSize = raw.FileSize, TotalDone = raw.TotalDone, TotalSize = raw.TotalSize
            };
            // With no file count the raw Stage text is shown as it is; otherwise it becomes, for
            // example, "Downloading data.pak (3 of 12)".
            if (raw.FileCount > 0)
                shown.Stage = string.Format(CultureInfo.InvariantCulture, LauncherText.Pick("Загрузка {0} ({1} из {2})", "Downloading {0} ({1} of {2})"),
                    raw.FileName, raw.FileIndex, raw.FileCount);
            // A zero or unknown size gives 0.0 instead of dividing by zero; example: 524288 of
            // 1048576 bytes gives 0.5.
            shown.CurrentFraction = raw.FileSize > 0 ? (double)raw.FileDone / raw.FileSize : 0.0;
            shown.CurrentText = Megabytes(raw.FileDone) + " / " + Megabytes(raw.FileSize);
            // The same guard for the whole transfer; both fractions run from 0.0 to 1.0 while the
            // done counts stay within the sizes.
            shown.TotalFraction = raw.TotalSize > 0 ? (double)raw.TotalDone / raw.TotalSize : 0.0;
            shown.TotalText = Megabytes(raw.TotalDone) + " / " + Megabytes(raw.TotalSize);
            return shown;
        }

        /// <summary>
        /// Divides by 1048576 (2^20) and keeps one decimal with a dot in any culture; example:
        /// 1572864 bytes gives "1.5 MB", or "1.5 МБ" in Russian.
        /// </summary>
        private static string Megabytes(long bytes) {
            return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + LauncherText.Pick(" МБ", " MB");
        }
    }

    /// <summary>A backend answer; DataMember names are the wire keys.</summary>
    [DataContract]
    internal sealed class LauncherAuthResponse {
        [DataMember(Name = "error", EmitDefaultValue = false)] public string Error;
        [DataMember(Name = "status", EmitDefaultValue = false)] public string Status;
        [DataMember(Name = "challengeId", EmitDefaultValue = false)] public string ChallengeId;
        [DataMember(Name = "sessionToken", EmitDefaultValue = false)] public string SessionToken;
        [DataMember(Name = "ticket", EmitDefaultValue = false)] public string Ticket;
        [DataMember(Name = "link", EmitDefaultValue = false)] public string Link;
    }

    internal sealed class LauncherAuthApiException : Exception {
        public readonly int Status;
        public readonly string Code;

        /// <summary>
        /// When the backend sends no message, the error code becomes the exception message, so
        /// Message is never null when code is set.
        /// </summary>
        public LauncherAuthApiException(int status, string code, string message)
            : base(message ?? code) {
            Status = status;
            Code = code;
        }
    }

    // Crash-report and device-profile types that DorvedorLauncher.cs names; nothing calls them.
    internal sealed class DeviceProfilePostResult { }
    internal sealed class CrashReportHttpRequest { }
    internal sealed class CrashReportHttpResponse { }
    internal sealed class CrashReportPackage { }
    internal sealed class CrashReportSendProgress { }
}
