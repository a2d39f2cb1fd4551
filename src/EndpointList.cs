/*
 * Holds the endpoint data the launcher works with: a list of game endpoints parsed from a JSON
 * document, a small route preference file, and the encoded one-address "ServerList.ten" file.
 * Parse turns the raw list bytes into GameEndpoint records and checks every field with the strict
 * validators at the bottom of EndpointList. RoutePreference reads and writes an INI-style file
 * under the state directory. ServerListFile encodes one host and port through TenCipher and writes
 * them with a temp file plus replace. Fallback builds a one-entry list from the configuration, and
 * EndpointResolution records which source was chosen so that it can be logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TorriTec.Launcher {
    /// <summary>
    /// One game endpoint. It is filled either by EndpointList.Parse, which has already validated
    /// every field, or by EndpointList.Fallback, which sets no TLS fields, so HasTls is false
    /// there.
    /// </summary>
    internal sealed class GameEndpoint {
        public string Id;
        public string Host;
        public int Port;
        public int Weight;
        public int TlsPort;
        public string TlsSniDomain;
        public string TlsSniPrefix;
        public string Label;
        /// <summary>
        /// TLS counts as configured only when both a port and an SNI domain are set. Parse accepts
        /// these two only as a pair.
        /// </summary>
        public bool HasTls {
            get {
                return TlsPort > 0 && !string.IsNullOrEmpty(TlsSniDomain);
            }
        }

        /// <summary>
        /// Builds the SNI name for offsets 0 to 7 as prefix, offset digit, dot and domain. For
        /// example, prefix "g", offset 3 and domain "play.tld" give "g3.play.tld". It returns null
        /// without TLS or when the offset is out of range. An empty prefix falls back to "g", the
        /// same default Parse stores.
        /// </summary>
        public string TlsSniForOffset(int offset) {
            if (!HasTls || offset < 0 || offset > 7) return null;
            string prefix = string.IsNullOrEmpty(TlsSniPrefix) ? "g" : TlsSniPrefix;
            return prefix
                + offset.ToString(CultureInfo.InvariantCulture) + "." + TlsSniDomain;
        }
        /// <summary>
        /// Host and port in "host:port" form, using invariant digits so the text does not depend on
        /// the current culture.
        /// </summary>
        public string Address {
            get { return Host + ":" + Port.ToString(CultureInfo.InvariantCulture); }
        }
        /// <summary>
        /// Both the host and the port must match. The host comparison is ordinal and
        /// case-sensitive, and canonical IPv4 text makes that exact.
        /// </summary>
        public bool Is(string host, int port) {
            return port == Port && string.Equals(host, Host, StringComparison.Ordinal);
        }
    }

    internal sealed class RoutePreference {
        public const string AutoId = "auto";
        public const string FileName = "route-preference.ini";
        /// <summary>
        /// Files longer than this are ignored in full, and Load returns the defaults.
        /// </summary>
        private const long MaxBytes = 256;

        public string RouteId = AutoId;
        public bool UseTls = true;
        /// <summary>
        /// A null or empty RouteId is treated the same as the explicit "auto" id.
        /// </summary>
        public bool IsAuto {
            get {
                return string.IsNullOrEmpty(RouteId)
                    || string.Equals(RouteId, AutoId, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Always returns a preference. Any failed check, unreadable file or IO error yields the
        /// defaults: route "auto" with TLS on. Lines are processed in order, so a later valid
        /// "route" or "tls" line overrides an earlier one. An unrecognized value leaves the
        /// previous setting in place.
        /// </summary>
        public static RoutePreference Load(string root) {
            RoutePreference preference = new RoutePreference();
            if (string.IsNullOrEmpty(root)) return preference;
            try {
                string maintenanceDirectory = Path.Combine(root, FirstRun.StateDirectoryName);
                string path = Path.Combine(maintenanceDirectory, FileName);
                FileInfo info = new FileInfo(path);
                // Missing, empty, oversized or reparse-point files are not read.
                if (!info.Exists || info.Length <= 0 || info.Length > MaxBytes ||
                    (info.Attributes & FileAttributes.ReparsePoint) != 0)
                    return preference;
                byte[] bytes = File.ReadAllBytes(path);
                // A single non-ASCII byte rejects the whole file rather than just the line it is
                // on.
                foreach (byte value in bytes)
                    if (value >= 128) return preference;
                string text = Encoding.ASCII.GetString(bytes);
                // Splitting on '\n' alone still handles CRLF files, because Trim removes the
                // trailing '\r'.
                foreach (string rawLine in text.Split('\n')) {
                    string line = rawLine.Trim();
                    // Blank lines and lines starting with '#' or ';' are comments.
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                    int equal = line.IndexOf('=');
                    // A line with no '=' or with an empty key (starting with '=') is skipped.
                    if (equal <= 0) continue;
                    // Keys are case-insensitive. Values are case-sensitive except for the
                    // true/false words of "tls".
                    string key = line.Substring(0, equal).Trim().ToLowerInvariant();
                    string value = line.Substring(equal + 1).Trim();
                    if (key == "route") {
                        if (string.Equals(value, AutoId, StringComparison.Ordinal))
                            preference.RouteId = AutoId;
                        else if (EndpointList.IsEndpointId(value))
                            preference.RouteId = value;
                    } else if (key == "tls") {
                        // Only 0/1/true/false are understood. Any other text keeps the current
                        // value.
                        if (value == "0" || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
                            preference.UseTls = false;
                        else if (value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
                            preference.UseTls = true;
                    }
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
            return preference;
        }

        /// <summary>
        /// Writes exactly two lines, "route=..." and "tls=0|1". The route is normalized to "auto"
        /// when the preference is auto or the id fails IsEndpointId, so Load can read back
        /// everything Save writes. Returns false on a null root or preference, a reparse-point
        /// target, or an IO or access error. It does not throw for these cases.
        /// </summary>
        public static bool Save(string root, RoutePreference preference) {
            if (string.IsNullOrEmpty(root) || preference == null) return false;
            string routeId = preference.IsAuto || !EndpointList.IsEndpointId(preference.RouteId)
                ? AutoId : preference.RouteId;
            string content = "route=" + routeId + "\ntls=" + (preference.UseTls ? "1" : "0") + "\n";
            try {
                string directory = Path.Combine(root, FirstRun.StateDirectoryName);
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, FileName);
                if (File.Exists(path)) {
                    FileInfo existing = new FileInfo(path);
                    if ((existing.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                    // The ReadOnly flag is cleared first so that the replace step below can
                    // overwrite the file.
                    if ((existing.Attributes & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(path, existing.Attributes & ~FileAttributes.ReadOnly);
                }
                string temp = path + ".tmp";
                File.WriteAllBytes(temp, Encoding.ASCII.GetBytes(content));
                // File.Replace swaps in the temp file when the target exists. File.Move is used
                // otherwise, because Replace needs an existing destination.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                return true;
            } catch (IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            }
        }
    }

    /// <summary>
    /// Byte-wise additive stream transform with a running key. Each output byte is the input byte
    /// plus the low 8 bits of the key. The key then grows by the plaintext byte read as signed.
    /// Both directions feed the plaintext byte into the key, so Decrypt reproduces the same key
    /// sequence and inverts Encrypt exactly. The output length equals the input length.
    /// </summary>
    internal static class TenCipher {
        private const int InitialKey = 12354;

        public static byte[] Encrypt(byte[] plain) {
            byte[] body = new byte[plain.Length];
            int key = InitialKey;
            for (int i = 0; i < plain.Length; i++) {
                body[i] = (byte)(plain[i] + (key & 0xFF));
                // The sbyte cast makes bytes 128 to 255 lower the key. unchecked keeps the cast
                // from throwing.
                key += unchecked((sbyte)plain[i]);
            }
            return body;
        }

        public static byte[] Decrypt(byte[] body) {
            byte[] plain = new byte[body.Length];
            int key = InitialKey;
            for (int i = 0; i < body.Length; i++) {
                plain[i] = (byte)(body[i] - (key & 0xFF));
                // Uses the just-recovered plaintext byte so that the key stays in step with
                // Encrypt.
                key += unchecked((sbyte)plain[i]);
            }
            return plain;
        }
    }

    /// <summary>
    /// Holds only the game gateway address.
    /// </summary>
    internal static class ServerListFile {
        public const string FileName = "ServerList.ten";
        /// <summary>
        /// The largest valid payload is 15 host characters, CRLF and 5 port digits, which is 22
        /// bytes, so longer files are rejected outright.
        /// </summary>
        private const int MaxBytes = 64;

        /// <summary>Host, CRLF and port, encrypted.</summary>
        public static byte[] Encode(string host, int port) {
            if (!EndpointList.IsCanonicalIPv4(host) || port < 1 || port > 65535)
                throw new LauncherException("A game endpoint is not a canonical IPv4 host:port.");
            return TenCipher.Encrypt(
                Encoding.ASCII.GetBytes(host + "\r\n" + port.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>Every byte of a launcher-written ServerList.ten is ASCII;
        /// anything else is outside the format this launcher ever writes.</summary>
        public static bool TryDecode(byte[] body, out string host, out int port) {
            host = null;
            port = 0;
            if (body == null || body.Length == 0 || body.Length > MaxBytes) return false;
            byte[] plain = TenCipher.Decrypt(body);
            foreach (byte value in plain)
                if (value >= 128) return false;
            string text = Encoding.ASCII.GetString(plain);
            int split = text.IndexOf("\r\n", StringComparison.Ordinal);
            // Exactly one CRLF, with a non-empty host before it, must be present.
            if (split <= 0 || text.IndexOf("\r\n", split + 2, StringComparison.Ordinal) >= 0) return false;
            string candidateHost = text.Substring(0, split);
            string portText = text.Substring(split + 2);
            int candidatePort;
            if (!EndpointList.IsCanonicalIPv4(candidateHost)
                || !EndpointList.TryCanonicalPort(portText, out candidatePort))
                return false;
            host = candidateHost;
            port = candidatePort;
            return true;
        }

        /// <summary>The committed address, or false when there is none or it
        /// cannot be trusted.</summary>
        public static bool TryRead(string root, out string host, out int port) {
            host = null;
            port = 0;
            try {
                string path = Path.Combine(root, FileName);
                FileInfo info = new FileInfo(path);
                if (!info.Exists || info.Length > MaxBytes
                    || (info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                return TryDecode(File.ReadAllBytes(path), out host, out port);
            } catch (IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            }
        }

        /// <summary>
        /// Atomically (temp file + Replace) replaces "ServerList.ten". Returns
        /// whether anything was written.
        /// </summary>
        public static bool Write(string root, GameEndpoint endpoint) {
            // Encode runs outside the try block, so an invalid endpoint surfaces as its own
            // LauncherException rather than as a write error.
            byte[] content = Encode(endpoint.Host, endpoint.Port);
            string path = Path.Combine(root, FileName);
            try {
                if (File.Exists(path)) {
                    FileInfo existing = new FileInfo(path);
                    if ((existing.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new LauncherException(FileName + " must be a regular local file.");
                    // Identical content leaves the file untouched and returns false, so callers
                    // can tell a real change from a no-op.
                    if (existing.Length == content.Length
                        && SameBytes(File.ReadAllBytes(path), content)) return false;
                    if ((existing.Attributes & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(path, existing.Attributes & ~FileAttributes.ReadOnly);
                }
                // A random suffix gives each write its own temp file.
                string temp = path + ".tmp." + Guid.NewGuid().ToString("N");
                try {
                    File.WriteAllBytes(temp, content);
                    if (File.Exists(path)) File.Replace(temp, path, null);
                    else File.Move(temp, path);
                } catch {
                    try { if (File.Exists(temp)) File.Delete(temp); } catch {
                    }
                    throw;
                }
                return true;
            } catch (IOException ex) {
                throw new LauncherException("Cannot write " + FileName + ". Close the game and any tool using the client folder, then start the launcher again.", ex);
            } catch (UnauthorizedAccessException ex) {
                throw new LauncherException("Cannot write " + FileName + ".", ex);
            }
        }

        /// <summary>
        /// Plain element-by-element comparison. It returns on the first difference.
        /// </summary>
        private static bool SameBytes(byte[] left, byte[] right) {
            if (left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++)
                if (left[i] != right[i]) return false;
            return true;
        }
    }

    /// <summary>
    /// The list of game endpoints.
    /// </summary>
    internal sealed class EndpointList {
        /// <summary>
        /// The only "schema" value Parse accepts.
        /// </summary>
        public const long Schema = 1;
        public const int MaxEndpoints = 64;
        public const int MaxWeight = 1000000;
        /// <summary>Id of the endpoint built from the configured address
        /// (see <see cref="Fallback"/>).</summary>
        public const string FallbackId = "fallback";

        /// <summary>
        /// Raw timestamp strings kept for logging in EndpointResolution.Describe. They stay empty
        /// for the Fallback list.
        /// </summary>
        public string IssuedAt = "";
        public string ExpiresAt = "";
        public DateTime IssuedUtc;
        public DateTime ExpiresUtc;
        public readonly List<GameEndpoint> Endpoints = new List<GameEndpoint>();

        /// <summary>
        /// Builds a one-entry list with id "fallback", weight 1 and no TLS. If the configured host
        /// is not canonical IPv4, a freshly constructed LauncherConfig supplies both the host and
        /// the port.
        /// </summary>
        public static EndpointList Fallback(LauncherConfig config) {
            if (!IsCanonicalIPv4(config.GameServerHost)) config = new LauncherConfig();
            EndpointList list = new EndpointList();
            GameEndpoint endpoint = new GameEndpoint();
            endpoint.Id = FallbackId;
            endpoint.Host = config.GameServerHost;
            endpoint.Port = config.GameServerPort;
            endpoint.Weight = 1;
            list.Endpoints.Add(endpoint);
            return list;
        }

        public bool Contains(string host, int port) {
            foreach (GameEndpoint endpoint in Endpoints) if (endpoint.Is(host, port)) return true;
            return false;
        }

        /// <summary>
        /// Matches the id and the host:port together. An endpoint whose id matches but whose
        /// address differs is not returned.
        /// </summary>
        public GameEndpoint Find(string id, string host, int port) {
            foreach (GameEndpoint endpoint in Endpoints)
                if (string.Equals(endpoint.Id, id, StringComparison.Ordinal)
                    && endpoint.Is(host, port)) return endpoint;
            return null;
        }

        /// <summary>
        /// Ids in list order, joined by commas with no spaces. The Fallback list gives "fallback".
        /// </summary>
        public string Ids() {
            List<string> ids = new List<string>();
            foreach (GameEndpoint endpoint in Endpoints) ids.Add(endpoint.Id);
            return string.Join(",", ids.ToArray());
        }

        /// <summary>Parses an endpoint list document: unknown schemas and
        /// malformed contents are rejected.</summary>
        public static EndpointList Parse(byte[] body) {
            Dictionary<string, object> root;
            try {
                root = Json.AsObject(Json.Parse(Encoding.UTF8.GetString(body)));
            } catch (FormatException ex) {
                throw new LauncherException("The endpoint list is not valid JSON.", ex);
            }
            // A non-integer or missing schema fails inside RequireInteger before the comparison is
            // made.
            if (RequireInteger(root, "schema") != Schema)
                throw new LauncherException("The endpoint list uses an unsupported schema.");
            EndpointList list = new EndpointList();
            list.IssuedAt = RequireString(root, "issued_at");
            list.ExpiresAt = RequireString(root, "expires_at");
            if (!TryParseUtc(list.IssuedAt, out list.IssuedUtc)
                || !TryParseUtc(list.ExpiresAt, out list.ExpiresUtc))
                throw new LauncherException("The endpoint list carries a malformed timestamp.");
            // Equal issue and expiry times are rejected as well.
            if (list.ExpiresUtc <= list.IssuedUtc)
                throw new LauncherException("The endpoint list expires before it is issued.");

            object raw;
            if (!root.TryGetValue("endpoints", out raw))
                throw new LauncherException("The endpoint list has no endpoints.");
            List<object> items;
            try {
                items = Json.AsArray(raw);
            } catch (FormatException ex) {
                throw new LauncherException("The endpoint list has no endpoint array.", ex);
            }
            if (items.Count == 0 || items.Count > MaxEndpoints)
                throw new LauncherException("The endpoint list has no usable endpoint count.");
            foreach (object item in items) {
                Dictionary<string, object> map = item as Dictionary<string, object>;
                if (map == null) throw new LauncherException("An endpoint is not an object.");
                GameEndpoint endpoint = new GameEndpoint();
                endpoint.Id = RequireString(map, "id");
                endpoint.Host = RequireString(map, "host");
                long port = RequireInteger(map, "port");
                long weight = RequireInteger(map, "weight");
                if (!IsEndpointId(endpoint.Id))
                    throw new LauncherException("An endpoint id is malformed.");
                if (!IsCanonicalIPv4(endpoint.Host))
                    throw new LauncherException("Endpoint " + endpoint.Id + " is not a canonical IPv4 address.");
                // These range checks come before the int casts below, which keeps the casts
                // lossless.
                if (port < 1 || port > 65535 || weight < 1 || weight > MaxWeight)
                    throw new LauncherException("Endpoint " + endpoint.Id + " has an invalid port or weight.");
                endpoint.Port = (int)port;
                endpoint.Weight = (int)weight;
                bool hasTlsPort = map.ContainsKey("tls_port");
                bool hasTlsDomain = map.ContainsKey("tls_sni_domain");
                // tls_port and tls_sni_domain must both be present or both be absent. A prefix
                // without them is rejected on the next check.
                if (hasTlsPort != hasTlsDomain)
                    throw new LauncherException("Endpoint " + endpoint.Id + " has incomplete TLS settings.");
                if (map.ContainsKey("tls_sni_prefix") && !hasTlsPort)
                    throw new LauncherException("Endpoint " + endpoint.Id + " specifies tls_sni_prefix without TLS.");
                if (hasTlsPort) {
                    long tlsPort = RequireInteger(map, "tls_port");
                    string tlsDomain = RequireString(map, "tls_sni_domain");
                    // TLS settings are also rejected when the plain endpoint port exceeds 65531,
                    // whatever the TLS port is.
                    if (tlsPort < 1 || tlsPort > 65535 || endpoint.Port > 65531 || !IsLowerDnsDomain(tlsDomain))
                        throw new LauncherException("Endpoint " + endpoint.Id + " has invalid TLS settings.");
                    endpoint.TlsPort = (int)tlsPort;
                    endpoint.TlsSniDomain = tlsDomain;
                    if (map.ContainsKey("tls_sni_prefix")) {
                        string tlsSniPrefix = RequireString(map, "tls_sni_prefix");
                        if (!IsTlsSniPrefix(tlsSniPrefix))
                            throw new LauncherException("Endpoint " + endpoint.Id + " has an invalid TLS SNI prefix.");
                        endpoint.TlsSniPrefix = tlsSniPrefix;
                    } else {
                        // An omitted prefix is stored as "g", the same default TlsSniForOffset
                        // uses.
                        endpoint.TlsSniPrefix = "g";
                    }
                }
                if (map.ContainsKey("label")) {
                    string label = RequireString(map, "label");
                    if (!IsEndpointLabel(label))
                        throw new LauncherException("Endpoint " + endpoint.Id + " has an invalid label.");
                    endpoint.Label = label;
                }
                // Duplicates are rejected by id or by host:port. Two entries with different ids
                // but the same address are refused just as same-id entries are.
                foreach (GameEndpoint known in list.Endpoints)
                    if (string.Equals(known.Id, endpoint.Id, StringComparison.Ordinal)
                        || known.Is(endpoint.Host, endpoint.Port))
                        throw new LauncherException("Endpoint " + endpoint.Id + " is listed twice.");
                list.Endpoints.Add(endpoint);
            }
            return list;
        }

        /// <summary>
        /// Missing keys and non-string values, including JSON null, are reported the same way.
        /// </summary>
        private static string RequireString(Dictionary<string, object> map, string key) {
            object raw;
            string value = map.TryGetValue(key, out raw) ? raw as string : null;
            if (value == null) throw new LauncherException("The endpoint list lacks '" + key + "'.");
            return value;
        }

        private static long RequireInteger(Dictionary<string, object> map, string key) {
            object raw;
            // Only a boxed long counts. A number stored as any other type is treated as absent.
            if (!map.TryGetValue(key, out raw) || !(raw is long))
                throw new LauncherException("The endpoint list lacks the integer '" + key + "'.");
            return (long)raw;
        }

        /// <summary>Timestamps are exactly "yyyy-MM-ddTHH:mm:ssZ" (UTC only,
        /// no offsets), so freshness is a plain ordinal DateTime comparison.</summary>
        internal static bool TryParseUtc(string text, out DateTime value) {
            value = DateTime.MinValue;
            // The length check of 20 rejects padded or variant text before the exact parse. The
            // styles make the result's Kind Utc.
            return text != null && text.Length == 20
                && DateTime.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss'Z'",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);
        }

        /// <summary>
        /// Accepts 1 to 32 characters from lowercase a to z and digits 0 to 9, with '.', '_' and
        /// '-' allowed after the first character. For example, "eu-1" passes, while "-eu" and "EU"
        /// fail.
        /// </summary>
        internal static bool IsEndpointId(string id) {
            if (string.IsNullOrEmpty(id) || id.Length < 1 || id.Length > 32) return false;
            for (int i = 0; i < id.Length; i++) {
                char c = id[i];
                bool letterOrDigit = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
                if (!letterOrDigit && !(i > 0 && (c == '.' || c == '_' || c == '-'))) return false;
            }
            return true;
        }

        internal static bool IsLowerDnsDomain(string domain) {
            if (string.IsNullOrEmpty(domain) || domain.Length < 3 || domain.Length > 200)
                return false;
            string[] labels = domain.Split('.');
            if (labels.Length < 2) return false;
            for (int i = 0; i < labels.Length; i++) {
                string label = labels[i];
                if (label.Length < 1 || label.Length > 63) return false;
                bool numeric = true;
                for (int j = 0; j < label.Length; j++) {
                    char c = label[j];
                    bool isDigit = c >= '0' && c <= '9';
                    bool isLower = c >= 'a' && c <= 'z';
                    if (!isDigit) numeric = false;
                    // A hyphen is allowed only when it is neither the first nor the last character
                    // of a label.
                    if (!isDigit && !isLower && (j == 0 || j == label.Length - 1 || c != '-'))
                        return false;
                }
                if (i == labels.Length - 1 && numeric) return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts 1 to 16 characters: a lowercase letter first, then lowercase letters, digits or
        /// hyphens.
        /// </summary>
        internal static bool IsTlsSniPrefix(string prefix) {
            if (string.IsNullOrEmpty(prefix) || prefix.Length > 16) return false;
            for (int i = 0; i < prefix.Length; i++) {
                char c = prefix[i];
                bool letter = c >= 'a' && c <= 'z';
                bool digit = c >= '0' && c <= '9';
                if ((i == 0 && !letter) || (i > 0 && !letter && !digit && c != '-'))
                    return false;
            }
            return true;
        }

        internal static bool IsEndpointLabel(string label) {
            // Accepts 1 to 32 printable ASCII characters with no leading or trailing whitespace.
            if (string.IsNullOrEmpty(label) || label.Length > 32 || label.Trim().Length != label.Length)
                return false;
            for (int i = 0; i < label.Length; i++) {
                char c = label[i];
                if (c < 32 || c > 126) return false;
            }
            return true;
        }

        public static bool IsCanonicalIPv4(string host) {
            if (string.IsNullOrEmpty(host) || host.Length > 15) return false;
            string[] octets = host.Split('.');
            if (octets.Length != 4) return false;
            int first = -1;
            foreach (string octet in octets) {
                int value;
                if (!TryCanonicalNumber(octet, 3, out value) || value > 255) return false;
                if (first < 0) first = value;
            }
            return first != 0 && first < 224;
        }

        public static bool TryCanonicalPort(string text, out int port) {
            return TryCanonicalNumber(text, 5, out port) && port >= 1 && port <= 65535;
        }

        /// <summary>
        /// Parses plain decimal digits with no sign and no leading zero, though "0" itself is
        /// accepted. The digit limit keeps the value within int range: 5 digits give at most 99999.
        /// </summary>
        private static bool TryCanonicalNumber(string text, int maxDigits, out int value) {
            value = 0;
            if (string.IsNullOrEmpty(text) || text.Length > maxDigits
                || (text.Length > 1 && text[0] == '0')) return false;
            foreach (char c in text) {
                if (c < '0' || c > '9') return false;
                value = value * 10 + (c - '0');
            }
            return true;
        }
    }

    /// <summary>How the address for a session was determined.</summary>
    internal enum EndpointSource {
        /// <summary>
        /// SignedList is the zero value, so a default EndpointSource field reads as SignedList, not
        /// Fallback. Reordering the members changes that default.
        /// </summary>
        SignedList, LastKnownGood, Fallback
    }

    /// <summary>The address chosen for a session together with the reason it
    /// was accepted.</summary>
    internal sealed class EndpointResolution {
        public EndpointList List;
        public EndpointSource Source;
        public string Reason = "";

        /// <summary>
        /// Produces one log line, for example "endpoints source=signedlist ids=a,b issued=...
        /// expires=...". The timestamps are left out for Fallback, whose list has none. The reason
        /// is appended only when it is non-empty.
        /// </summary>
        public string Describe() {
            string text = "endpoints source=" + Source.ToString().ToLowerInvariant() + " ids=" + List.Ids();
            if (Source != EndpointSource.Fallback)
                text += " issued=" + List.IssuedAt + " expires=" + List.ExpiresAt;
            if (Reason.Length != 0) text += " reason=" + Reason;
            return text;
        }
    }
}
