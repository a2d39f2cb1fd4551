// Stand-in for the TorriTec update server: serves a folder over http on 127.0.0.1, with
// manifest.json computed from the folder's files when it starts, and answers "Range: bytes=N-"
// with 206 unless told to ignore ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TorriTec.StandIns {
    public sealed class UpdateServer : IDisposable {
        private static readonly string[] ServerFiles = { "manifest.json", "endpoints.json", "news.json" };
        private readonly string folder;
        private readonly HttpListener listener = new HttpListener();
        private byte[] manifest;

        public readonly int Port;
        public bool IgnoreRange;
        /// <summary>Each request's path and Range header, for a look at what the launcher asked.</summary>
        public readonly List<string> Requests = new List<string>();

        public UpdateServer(string folder, int port, bool ignoreRange) {
            this.folder = Path.GetFullPath(folder);
            Port = port;
            IgnoreRange = ignoreRange;
        }

        public string Address { get { return "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + "/"; } }

        public void Start() {
            manifest = Manifest();
            listener.Prefixes.Add(Address);
            listener.Start();
            Thread loop = new Thread(Serve) { IsBackground = true };
            loop.Start();
        }

        private byte[] Manifest() {
            List<object> files = new List<object>();
            foreach (string path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) {
                string relative = path.Substring(folder.Length + 1).Replace('\\', '/');
                if (Array.IndexOf(ServerFiles, relative) >= 0) continue;
                using (SHA256 sha = SHA256.Create())
                    files.Add(new Dictionary<string, object> {
                        { "path", relative }, { "size", new FileInfo(path).Length },
                        { "sha256", BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant() } });
            }
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "files", files } }));
        }

        private void Serve() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try {
                    context = listener.GetContext();
                } catch (HttpListenerException) {
                    return;
                } catch (ObjectDisposedException) {
                    return;
                }
                ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
            }
        }

        private void Answer(HttpListenerContext context) {
            HttpListenerResponse response = context.Response;
            try {
                string relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                string range = context.Request.Headers["Range"];
                lock (Requests) Requests.Add(relative + (range == null ? "" : " " + range));
                byte[] body;
                string path = Path.GetFullPath(Path.Combine(folder, relative));
                if (relative == "manifest.json") body = manifest;
                else if (path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(path)) body = File.ReadAllBytes(path);
                else {
                    response.StatusCode = 404;
                    return;
                }
                long from = 0;
                if (range != null && !IgnoreRange && range.StartsWith("bytes=", StringComparison.Ordinal) && range.EndsWith("-", StringComparison.Ordinal)
                    && long.TryParse(range.Substring(6, range.Length - 7), NumberStyles.None, CultureInfo.InvariantCulture, out from) && from < body.Length) {
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
                } else {
                    from = 0;
                }
                response.ContentLength64 = body.Length - from;
                response.OutputStream.Write(body, (int)from, (int)(body.Length - from));
            } catch (Exception ex) {
                Console.Error.WriteLine("update server: " + ex.Message);
            } finally {
                try { response.Close(); } catch (Exception) { }
            }
        }

        public void Dispose() {
            try { listener.Close(); } catch (ObjectDisposedException) { }
        }
    }
}
