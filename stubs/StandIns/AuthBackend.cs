// Stand-in for the launcher account backend: the v1/auth/* routes that LauncherAuthClient calls, on
// 127.0.0.1. Every request must carry the four X-Dorvedor headers and a P-256 signature over the
// canonical message made with the sent SPKI. Accounts, codes, challenges and sessions live in
// memory; codes that a real backend would e-mail are printed to standard output instead, and the
// Telegram bot is stood in for by opening the "link" that telegram/start returns.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace TorriTec.StandIns {
    public sealed class AuthBackend : IDisposable {
        private sealed class Challenge {
            public string Kind, Account, Device, Code;
            public bool Verified, Remember;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly object gate = new object();
        private readonly Dictionary<string, string> passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> trustedDevices = new HashSet<string>();
        private readonly Dictionary<string, Challenge> challenges = new Dictionary<string, Challenge>();
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        private readonly HashSet<string> nonces = new HashSet<string>();
        public readonly int Port;
        /// <summary>The last code the backend would have sent by e-mail.</summary>
        public string LastCode { get; private set; }

        public AuthBackend(int port, string account, string password) {
            Port = port;
            passwords[account] = password;
        }

        public string Address { get { return "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + "/"; } }

        public void Start() {
            listener.Prefixes.Add(Address);
            listener.Start();
            new Thread(delegate() {
                while (listener.IsListening) {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context) {
            int status = 200;
            Dictionary<string, object> reply;
            string path = context.Request.Url.AbsolutePath;
            try {
                if (context.Request.HttpMethod == "GET" && path.StartsWith("/telegram/confirm/", StringComparison.Ordinal)) {
                    reply = Confirm(path.Substring("/telegram/confirm/".Length), out status);
                } else {
                    byte[] body;
                    using (MemoryStream copy = new MemoryStream()) {
                        context.Request.InputStream.CopyTo(copy);
                        body = copy.ToArray();
                    }
                    string device = Verify(context.Request, path, body, out status);
                    if (device == null) {
                        reply = Error(status == 400 ? "missing_signature" : "bad_signature");
                    } else {
                        Dictionary<string, object> input = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
                        lock (gate) reply = Route(path, input ?? new Dictionary<string, object>(), device, out status);
                    }
                }
            } catch (ArgumentException) {
                status = 400;
                reply = Error("bad_request");
            }
            Console.WriteLine(context.Request.HttpMethod + " " + path + " -> " + status.ToString(CultureInfo.InvariantCulture));
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
            try {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            } catch (Exception) {
            }
        }

        /// <summary>The base64 SPKI of a correctly signed request, else null with 400 or 401.</summary>
        private string Verify(HttpListenerRequest request, string path, byte[] body, out int status) {
            string spkiText = request.Headers["X-Dorvedor-Device-Spki"], timestamp = request.Headers["X-Dorvedor-Timestamp"];
            string nonce = request.Headers["X-Dorvedor-Nonce"], signatureText = request.Headers["X-Dorvedor-Signature"];
            status = 400;
            if (spkiText == null || timestamp == null || nonce == null || signatureText == null) return null;
            status = 401;
            long seconds;
            if (!long.TryParse(timestamp, NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
                || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300 || nonce.Length != 32) return null;
            lock (gate) if (!nonces.Add(nonce)) return null;
            try {
                byte[] spki = Convert.FromBase64String(spkiText), signature = Convert.FromBase64String(signatureText);
                if (spki.Length != 91 || signature.Length != 64) return null;
                ECPublicKeyParameters key = PublicKeyFactory.CreateKey(spki) as ECPublicKeyParameters;
                if (key == null) return null;
                string message = "dorvedor-launcher-auth-v1\nPOST\n" + path + "\n" + Sha256Hex(spki) + "\n" + timestamp + "\n" + nonce + "\n" + Sha256Hex(body) + "\n";
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                Sha256Digest sha = new Sha256Digest();
                byte[] digest = new byte[32];
                sha.BlockUpdate(bytes, 0, bytes.Length);
                sha.DoFinal(digest, 0);
                ECDsaSigner verifier = new ECDsaSigner();
                verifier.Init(false, key);
                if (!verifier.VerifySignature(digest, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32))) return null;
                status = 200;
                return spkiText;
            } catch (Exception) {
                return null;
            }
        }

        private Dictionary<string, object> Route(string path, Dictionary<string, object> input, string device, out int status) {
            status = 200;
            Challenge challenge = null;
            string id = Text(input, "challengeId");
            if (id != null && !challenges.TryGetValue(id, out challenge) && path != "/v1/auth/login") {
                status = 404;
                return Error("unknown_challenge");
            }
            switch (path) {
                case "/v1/auth/login": {
                    string account = Text(input, "identifier"), stored;
                    if (account == null || !passwords.TryGetValue(account, out stored) || stored != Text(input, "password")) {
                        status = 401;
                        return Error("invalid_credentials");
                    }
                    if (trustedDevices.Contains(account + " " + device)) return Session(account);
                    return Sent(new Challenge { Kind = "device", Account = account, Device = device }, "device_code_required");
                }
                case "/v1/auth/verify-device":
                    if (challenge == null || challenge.Kind != "device") { status = 400; return Error("invalid_challenge"); }
                    if (challenge.Code != Text(input, "code")) { status = 400; return Error("invalid_code"); }
                    challenges.Remove(id);
                    trustedDevices.Add(challenge.Account + " " + challenge.Device);
                    return Session(challenge.Account);
                case "/v1/auth/verify-device/resend":
                case "/v1/auth/register/start": {
                    if (path.EndsWith("resend", StringComparison.Ordinal)) {
                        if (challenge == null) { status = 400; return Error("invalid_challenge"); }
                        challenges.Remove(id);
                        return Sent(challenge, "code_sent");
                    }
                    string email = Text(input, "email");
                    if (email == null || email.IndexOf('@') <= 0) { status = 400; return Error("invalid_email"); }
                    if (passwords.ContainsKey(email)) { status = 409; return Error("account_exists"); }
                    return Sent(new Challenge { Kind = "register", Account = email, Device = device }, "code_sent");
                }
                case "/v1/auth/register/verify":
                    if (challenge == null || challenge.Kind != "register" || challenge.Code != Text(input, "code")) { status = 400; return Error("invalid_code"); }
                    challenge.Verified = true;
                    return Reply("verified", "challengeId", id);
                case "/v1/auth/register/complete":
                case "/v1/auth/telegram/complete": {
                    if (challenge == null || !challenge.Verified) { status = 409; return Error("not_verified"); }
                    string password = Text(input, "password");
                    if (challenge.Kind == "register" || password != null) {
                        if (password == null || password.Length < 8) { status = 400; return Error("weak_password"); }
                        if (password != Text(input, "passwordRepeat")) { status = 400; return Error("password_mismatch"); }
                        passwords[challenge.Account] = password;
                    }
                    challenges.Remove(id);
                    trustedDevices.Add(challenge.Account + " " + device);
                    return Session(challenge.Account);
                }
                case "/v1/auth/telegram/start": {
                    Challenge started = new Challenge { Kind = "telegram", Device = device };
                    string key = NewToken();
                    started.Account = "telegram-" + key.Substring(0, 8);
                    challenges[key] = started;
                    Dictionary<string, object> reply = Reply("pending", "challengeId", key);
                    reply["link"] = Address + "telegram/confirm/" + key;
                    return reply;
                }
                case "/v1/auth/telegram/status":
                    if (challenge == null || challenge.Kind != "telegram") { status = 400; return Error("invalid_challenge"); }
                    return Reply(challenge.Verified ? "confirmed" : "pending", "challengeId", id);
                case "/v1/auth/session/restore":
                case "/v1/auth/ticket":
                case "/v1/auth/logout": {
                    string token = Text(input, "sessionToken"), account;
                    if (token == null || !sessions.TryGetValue(token, out account)) { status = 401; return Error("invalid_session"); }
                    if (path.EndsWith("logout", StringComparison.Ordinal)) {
                        sessions.Remove(token);
                        return Reply("ok", null, null);
                    }
                    return path.EndsWith("ticket", StringComparison.Ordinal) ? Reply("ok", "ticket", NewToken()) : Reply("ok", "sessionToken", token);
                }
            }
            status = 404;
            return Error("not_found");
        }

        private Dictionary<string, object> Confirm(string id, out int status) {
            lock (gate) {
                Challenge challenge;
                status = challenges.TryGetValue(id, out challenge) && challenge.Kind == "telegram" ? 200 : 404;
                if (status != 200) return Error("unknown_challenge");
                challenge.Verified = true;
                return Reply("confirmed", null, null);
            }
        }

        private Dictionary<string, object> Sent(Challenge challenge, string status) {
            string id = NewToken();
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) challenge.Code = Code(random);
            challenges[id] = challenge;
            LastCode = challenge.Code;
            Console.WriteLine("code for " + challenge.Account + ": " + challenge.Code);
            return Reply(status, "challengeId", id);
        }

        private static string Code(RandomNumberGenerator random) {
            byte[] bytes = new byte[4];
            random.GetBytes(bytes);
            return (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("000000", CultureInfo.InvariantCulture);
        }

        private Dictionary<string, object> Session(string account) {
            string token = NewToken();
            sessions[token] = account;
            return Reply("ok", "sessionToken", token);
        }

        private static Dictionary<string, object> Reply(string status, string key, string value) {
            Dictionary<string, object> reply = new Dictionary<string, object> { { "status", status } };
            if (key != null) reply[key] = value;
            return reply;
        }

        private static Dictionary<string, object> Error(string code) {
            return new Dictionary<string, object> { { "error", code } };
        }

        private static string Text(Dictionary<string, object> input, string key) {
            object value;
            return input.TryGetValue(key, out value) ? value as string : null;
        }

        private static string NewToken() {
            byte[] bytes = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private static string Sha256Hex(byte[] data) {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public void Dispose() {
            try { listener.Close(); } catch (ObjectDisposedException) { }
        }
    }
}
