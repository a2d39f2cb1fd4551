/*
 * Sends signed JSON POST requests to the launcher account backend and turns each reply into a
 * LauncherAuthResponse or a LauncherAuthApiException. ResolveBaseOrigin picks and checks the
 * origin, and the constructor stores it. Every public operation builds a DataContract body and
 * hands it to Post. Post serializes and hashes the body, then signs a newline-joined message of
 * domain, method, path, key hash, timestamp, nonce and body hash. It sends the signature and key
 * in headers, reads a size-capped reply and maps non-2xx statuses to the server's error code. The
 * serialized body is cleared once Post finishes, whether it returns or throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using TorriTec.ClientRelease;
using TorriTec.Diagnostics;

namespace TorriTec.Launcher {
    // HTTPS client for the launcher account backend. Every request is signed
    // with the device key, and the backend's `error` code strings are passed
    // on to callers.
    internal sealed class LauncherAuthClient {
        /// <summary>
        /// When DecodeConfiguredOrigin yields a non-empty value from this token, ResolveBaseOrigin
        /// uses it, ignores the override and refuses loopback http.
        /// </summary>
        private const string ConfiguredOriginPlaceholder = "~30:qh6SAnWv3g2C8laD5kx66FG8JZQCbtdFqthGqx9O";
        /// <summary>
        /// Leading line of every signed message, so changing it changes every signature the client
        /// produces.
        /// </summary>
        private const string SignatureDomain = "dorvedor-launcher-auth-v1";
        /// <summary>
        /// Used for both Timeout and ReadWriteTimeout, 12 seconds each.
        /// </summary>
        private const int TimeoutMilliseconds = 12000;
        /// <summary>
        /// 16 KiB cap on a reply body, applied to success and error replies alike; ReadBounded
        /// throws response_too_large past it.
        /// </summary>
        private const int MaxResponseBytes = 16384;

        private readonly Uri _baseOrigin;
        private readonly string _devKeyName;

        /// <summary>
        /// False when the constructor got null, for example a rejected origin from
        /// ResolveBaseOrigin; Post then throws auth_unconfigured, and Logout returns without
        /// sending anything.
        /// </summary>
        internal bool IsConfigured {
            get {
                return _baseOrigin != null;
            }
        }

        internal Uri BaseOrigin {
            get {
                return _baseOrigin;
            }
        }

        /// <summary>
        /// No checks happen here; Post relies on the origin ending in "/", which ResolveBaseOrigin
        /// guarantees.
        /// </summary>
        internal LauncherAuthClient(Uri baseOrigin, string devKeyName = "TorriTec.LauncherAuth.Dev.Slot.1") {
            _baseOrigin = baseOrigin;
            _devKeyName = devKeyName;
        }

        // Resolution order: the configured origin first, then the override.
        // Loopback http is accepted only when no origin is configured; https
        // to any host is accepted in either case.
        internal static Uri ResolveBaseOrigin(string overrideUrl) {
            var build = DecodeConfiguredOrigin();
            var hasBuild = !String.IsNullOrEmpty(build);
            // A non-empty decoded origin wins outright, and overrideUrl is then not looked at.
            var raw = hasBuild ? build : overrideUrl;
            if (String.IsNullOrEmpty(raw)) {
                return null;
            }
            raw = raw.Trim();
            if (!raw.EndsWith("/", StringComparison.Ordinal)) {
                raw += "/";
            }
            Uri uri;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out uri)) {
                return null;
            }
            // Origins with user info, a query or a fragment are rejected rather than stripped.
            if (!String.IsNullOrEmpty(uri.UserInfo) || !String.IsNullOrEmpty(uri.Query) || !String.IsNullOrEmpty(uri.Fragment)) {
                return null;
            }
            var isHttps = String.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase);
            var isLoopbackHttp = !hasBuild && String.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase) && uri.IsLoopback;
            if (!isHttps && !isLoopbackHttp) {
                return null;
            }
            return uri;
        }

        /// <summary>
        /// Returns "" rather than null on every failure, including an exception from DecodeValue,
        /// so callers need only test for emptiness.
        /// </summary>
        internal static string DecodeConfiguredOrigin() {
            // Encoded by LauncherLogRecord; a "__" placeholder means no origin.
            var token = ConfiguredOriginPlaceholder;
            if (String.IsNullOrEmpty(token) || token.StartsWith("__", StringComparison.Ordinal)) {
                return "";
            }
            try {
                // A null decode result becomes "", and surrounding whitespace is dropped.
                return (LauncherLogRecord.DecodeValue(token) ?? "").Trim();
            } catch {
                return "";
            }
        }

        /// <summary>
        /// A null locale falls back to "ru"; RegisterStart and TelegramStart do the same.
        /// </summary>
        internal LauncherAuthResponse Login(string identifier, string password, bool remember, string locale) {
            return Post("v1/auth/login", new LoginBody {
                Identifier = identifier,
                Password = password,
                Remember = remember,
                Locale = locale ?? "ru",
            });
        }

        /// <summary>
        /// Empty code or label become null, and EmitDefaultValue=false on those members leaves the
        /// key out of the JSON entirely.
        /// </summary>
        internal LauncherAuthResponse VerifyDevice(string challengeId, string code, string displayLabel = null) {
            return Post("v1/auth/verify-device", new VerifyDeviceBody {
                ChallengeId = challengeId,
                Code = String.IsNullOrEmpty(code) ? null : code,
                DisplayLabel = String.IsNullOrEmpty(displayLabel) ? null : displayLabel,
            });
        }

        internal LauncherAuthResponse ResendCode(string challengeId) {
            return Post("v1/auth/verify-device/resend", new ChallengeOnlyBody { ChallengeId = challengeId });
        }

        internal LauncherAuthResponse RegisterStart(string email, string locale) {
            return Post("v1/auth/register/start", new RegisterStartBody { Email = email, Locale = locale ?? "ru" });
        }

        /// <summary>
        /// Unlike VerifyDevice, the code is sent as given: "" stays "", and null is written as JSON
        /// null.
        /// </summary>
        internal LauncherAuthResponse RegisterVerify(string challengeId, string code) {
            return Post("v1/auth/register/verify", new RegisterVerifyBody { ChallengeId = challengeId, Code = code });
        }

        /// <summary>
        /// Remember is a plain bool, so it is always written, as true or false.
        /// </summary>
        internal LauncherAuthResponse RegisterComplete(string challengeId, string password, string passwordRepeat, bool remember) {
            return Post("v1/auth/register/complete", new RegisterCompleteBody {
                ChallengeId = challengeId,
                Password = password,
                PasswordRepeat = passwordRepeat,
                Remember = remember,
            });
        }

        internal LauncherAuthResponse TelegramStart(bool remember, string locale) {
            return Post("v1/auth/telegram/start", new TelegramStartBody { Remember = remember, Locale = locale ?? "ru" });
        }

        internal LauncherAuthResponse TelegramStatus(string challengeId) {
            return Post("v1/auth/telegram/status", new ChallengeOnlyBody { ChallengeId = challengeId });
        }

        /// <summary>
        /// A null remember is left out of the JSON, as are empty passwords; true and false are both
        /// written.
        /// </summary>
        internal LauncherAuthResponse TelegramComplete(string challengeId, string password, string passwordRepeat, bool? remember) {
            return Post("v1/auth/telegram/complete", new TelegramCompleteBody {
                ChallengeId = challengeId,
                Password = String.IsNullOrEmpty(password) ? null : password,
                PasswordRepeat = String.IsNullOrEmpty(passwordRepeat) ? null : passwordRepeat,
                Remember = remember,
            });
        }

        /// <summary>
        /// Same body shape as MintTicket and Logout; only the path differs.
        /// </summary>
        internal LauncherAuthResponse RestoreSession(string sessionToken) {
            return Post("v1/auth/session/restore", new SessionTokenBody { SessionToken = sessionToken });
        }

        internal LauncherAuthResponse MintTicket(string sessionToken) {
            return Post("v1/auth/ticket", new SessionTokenBody { SessionToken = sessionToken });
        }

        /// <summary>
        /// Swallows every exception from Post, API errors included, so the caller cannot learn
        /// whether the server ended the session.
        /// </summary>
        internal void Logout(string sessionToken) {
            if (!IsConfigured || String.IsNullOrEmpty(sessionToken)) {
                return;
            }
            try {
                Post("v1/auth/logout", new SessionTokenBody { SessionToken = sessionToken });
            } catch {
                // Best effort.
            }
        }

        /// <summary>
        /// Client-side failures (unconfigured, network, oversized reply) throw with status 0;
        /// server replies that fail carry their HTTP status.
        /// </summary>
        private LauncherAuthResponse Post<T>(string relativePath, T bodyObj) {
            if (_baseOrigin == null) {
                throw new LauncherAuthApiException(0, "auth_unconfigured", null);
            }
            // If setting the protocol fails, the error is ignored and the request goes ahead with
            // whatever protocols are already enabled.
            try {
                // Negotiate TLS 1.2 for https origins.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            } catch {
            }
            var url = new Uri(_baseOrigin, relativePath);
            // The signed path is the same one the request is sent to.
            var canonicalPath = url.AbsolutePath;
            // This same array is hashed, written to the request stream and cleared in finally, so
            // the signed bytes are exactly the sent bytes.
            var body = SerializeJson(bodyObj);
            try {
                // The body hash, timestamp and nonce are computed once and captured by the
                // delegate, so the signed values match the header values.
                var bodySha = Sha256Hex(body);
                var timestamp = UnixEpochSeconds();
                // 16 random bytes give a 32-character lowercase hex nonce.
                var nonce = RandomLowerHex(16);
                byte[] deviceSpki;
                // Each of the seven fields ends with "\n", the last one included; for login the
                // path field is the origin's path followed by v1/auth/login.
                var signature = SignRequest(delegate (byte[] spki) {
                    var spkiHash = Sha256Hex(spki);
                    var message =
                        SignatureDomain + "\n" +
                        "POST\n" +
                        canonicalPath + "\n" +
                        spkiHash + "\n" +
                        timestamp.ToString(CultureInfo.InvariantCulture) + "\n" +
                        nonce + "\n" +
                        bodySha + "\n";
                    return Encoding.UTF8.GetBytes(message);
                }, out deviceSpki);
                // Any exception from here on still reaches the finally that clears the body.
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                // Redirects are not followed, so a 3xx reply falls into the non-2xx branch and
                // becomes an error.
                request.AllowAutoRedirect = false;
                request.Timeout = TimeoutMilliseconds;
                request.ReadWriteTimeout = TimeoutMilliseconds;
                // The body goes out with the headers instead of waiting for a 100 Continue reply.
                request.ServicePoint.Expect100Continue = false;
                // Byte count of the UTF-8 JSON, not a character count.
                request.ContentLength = body.Length;
                // The header carries the whole key in base64, while the signed message holds only
                // its SHA-256 hex.
                request.Headers["X-Dorvedor-Device-Spki"] = Convert.ToBase64String(deviceSpki);
                request.Headers["X-Dorvedor-Timestamp"] = timestamp.ToString(CultureInfo.InvariantCulture);
                request.Headers["X-Dorvedor-Nonce"] = nonce;
                request.Headers["X-Dorvedor-Signature"] = Convert.ToBase64String(signature);
                int statusCode;
                byte[] raw;
                try {
                    // Connecting happens here, so a refused or unreachable server is a network error too.
                    using (var stream = request.GetRequestStream()) {
                        stream.Write(body, 0, body.Length);
                    }
                    using (var httpResponse = (HttpWebResponse)request.GetResponse()) {
                        statusCode = (int)httpResponse.StatusCode;
                        raw = ReadBounded(httpResponse.GetResponseStream(), MaxResponseBytes);
                    }
                } catch (WebException ex) {
                    // 4xx/5xx arrive as WebException carrying the response.
                    var errorResponse = ex.Response as HttpWebResponse;
                    // No response at all, such as a DNS failure, refused connection or timeout,
                    // becomes network_error carrying the exception message.
                    if (errorResponse == null) {
                        throw new LauncherAuthApiException(0, "network_error", ex.Message);
                    }
                    using (errorResponse) {
                        statusCode = (int)errorResponse.StatusCode;
                        raw = ReadBounded(errorResponse.GetResponseStream(), MaxResponseBytes);
                    }
                }
                // Error replies are parsed too, so their error field can become the exception
                // code.
                var decoded = DeserializeJson(raw);
                if (statusCode < 200 || statusCode >= 300) {
                    // For example, a 429 reply whose body is empty or unparseable gives code
                    // server_error with status 429.
                    var code = decoded != null && !String.IsNullOrEmpty(decoded.Error) ? decoded.Error : "server_error";
                    throw new LauncherAuthApiException(statusCode, code, null);
                }
                // A 2xx reply with an empty or malformed body gives invalid_response.
                if (decoded == null) {
                    throw new LauncherAuthApiException(statusCode, "invalid_response", null);
                }
                return decoded;
            } finally {
                // Account credentials pass through this body; zero it before
                // the GC reclaims the buffer.
                Array.Clear(body, 0, body.Length);
            }
        }

        /// <summary>
        /// Passes slot 1u and the message builder through; the builder is handed SPKI bytes, and
        /// the SPKI used comes back through deviceSpki for the header.
        /// </summary>
        private byte[] SignRequest(Func<byte[], byte[]> messageForSpki, out byte[] deviceSpki) {
            return GuardedLauncherMode3.SignDeviceProfile(1u, messageForSpki, out deviceSpki);
        }

        /// <summary>
        /// The serializer is built for typeof(T), so T must be one of the DataContract body types;
        /// the output is UTF-8 JSON.
        /// </summary>
        private static byte[] SerializeJson<T>(T value) {
            using (var ms = new MemoryStream()) {
                var serializer = new DataContractJsonSerializer(typeof(T));
                serializer.WriteObject(ms, value);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns null for null or empty input and for any parse failure; Post then picks the
        /// error code from the status.
        /// </summary>
        private static LauncherAuthResponse DeserializeJson(byte[] raw) {
            if (raw == null || raw.Length == 0) {
                return null;
            }
            try {
                using (var ms = new MemoryStream(raw, false)) {
                    var serializer = new DataContractJsonSerializer(typeof(LauncherAuthResponse));
                    return serializer.ReadObject(ms) as LauncherAuthResponse;
                }
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Reads in 4096-byte chunks and checks the running total before each write. With maxBytes
        /// 16384, a body of exactly 16384 bytes passes and 16385 throws. A null stream yields an
        /// empty array, which DeserializeJson maps to null.
        /// </summary>
        private static byte[] ReadBounded(Stream stream, int maxBytes) {
            if (stream == null) {
                return new byte[0];
            }
            using (var buffer = new MemoryStream()) {
                var chunk = new byte[4096];
                int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0) {
                    if (buffer.Length + read > maxBytes) {
                        throw new LauncherAuthApiException(0, "response_too_large", null);
                    }
                    buffer.Write(chunk, 0, read);
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// A 32-byte digest becomes 64 lowercase hex characters, the form used for both the body
        /// hash and the SPKI hash.
        /// </summary>
        private static string Sha256Hex(byte[] data) {
            using (var sha = SHA256.Create()) {
                var hash = sha.ComputeHash(data);
                var sb = new StringBuilder(64);
                foreach (var b in hash) {
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Each call creates and disposes its own cryptographic RNG.
        /// </summary>
        private static string RandomLowerHex(int byteCount) {
            var bytes = new byte[byteCount];
            using (var rng = new RNGCryptoServiceProvider()) {
                rng.GetBytes(bytes);
            }
            var sb = new StringBuilder(byteCount * 2);
            foreach (var b in bytes) {
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The cast truncates fractional seconds toward zero.
        /// </summary>
        private static long UnixEpochSeconds() {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        // DER prefix for the P-256 SPKI: SEQ(89) { SEQ { OID ecPublicKey,
        // OID prime256v1 }, BIT STRING(0x00 || 04 || X || Y) }.
        private static readonly byte[] CanonicalSpkiPrefix = new byte[] {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01, 0x06, 0x08, 0x2A,
            0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04,
        };

        /// <summary>
        /// DataMember names set the JSON keys. Members without EmitDefaultValue=false are always
        /// written, so a null string appears as JSON null.
        /// </summary>
        [DataContract]
        private sealed class LoginBody {
            [DataMember(Name = "identifier")]
            public string Identifier;
            [DataMember(Name = "password")]
            public string Password;
            [DataMember(Name = "remember")]
            public bool Remember;
            [DataMember(Name = "locale")]
            public string Locale;
        }

        [DataContract]
        private sealed class VerifyDeviceBody {
            [DataMember(Name = "challengeId")]
            public string ChallengeId;
            [DataMember(Name = "code", EmitDefaultValue = false)]
            public string Code;
            [DataMember(Name = "displayLabel", EmitDefaultValue = false)]
            public string DisplayLabel;
        }

        [DataContract]
        private sealed class ChallengeOnlyBody {
            [DataMember(Name = "challengeId")]
            public string ChallengeId;
        }

        [DataContract]
        private sealed class RegisterStartBody {
            [DataMember(Name = "email")]
            public string Email;
            [DataMember(Name = "locale")]
            public string Locale;
        }

        [DataContract]
        private sealed class RegisterVerifyBody {
            [DataMember(Name = "challengeId")]
            public string ChallengeId;
            [DataMember(Name = "code")]
            public string Code;
        }

        [DataContract]
        private sealed class RegisterCompleteBody {
            [DataMember(Name = "challengeId")]
            public string ChallengeId;
            [DataMember(Name = "password")]
            public string Password;
            [DataMember(Name = "passwordRepeat")]
            public string PasswordRepeat;
            [DataMember(Name = "remember")]
            public bool Remember;
        }

        [DataContract]
        private sealed class TelegramStartBody {
            [DataMember(Name = "remember")]
            public bool Remember;
            [DataMember(Name = "locale")]
            public string Locale;
        }

        [DataContract]
        private sealed class TelegramCompleteBody {
            [DataMember(Name = "challengeId")]
            public string ChallengeId;
            [DataMember(Name = "password", EmitDefaultValue = false)]
            public string Password;
            [DataMember(Name = "passwordRepeat", EmitDefaultValue = false)]
            public string PasswordRepeat;
            /// <summary>
            /// The default of bool? is null, so only null is omitted; false is still written.
            /// </summary>
            [DataMember(Name = "remember", EmitDefaultValue = false)]
            public bool? Remember;
        }

        [DataContract]
        private sealed class SessionTokenBody {
            [DataMember(Name = "sessionToken")]
            public string SessionToken;
        }
    }
}
