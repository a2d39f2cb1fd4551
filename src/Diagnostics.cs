using System;
using System.Globalization;
using System.IO;

namespace TorriTec.Diagnostics {
    /// <summary>
    /// One timestamped line per call in launcher.log beside the launcher. Nothing is created in
    /// .dorvedor-update, which FirstRun reads as an installed folder. Logging never fails the
    /// launcher.
    /// </summary>
    internal static class LauncherDiagnosticSession {
        public const string FileName = "launcher.log";
        private static readonly object Gate = new object();
        private static string kind = "";

        internal static string LogPath { get; private set; }

        public static void Begin(string root, string sessionKind) {
            lock (Gate) {
                LogPath = Path.Combine(root, FileName);
                kind = sessionKind;
            }
            Write("begin", sessionKind);
        }

        public static void Phase(string name) {
            Write("phase", name);
        }

        public static void Outcome(string result, string detail) {
            Write("outcome", result + ": " + detail);
        }

        private static void Write(string what, string text) {
            lock (Gate) {
                if (LogPath == null) return;
                string line = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
                    + " " + kind + " " + what + " " + text + Environment.NewLine;
                try {
                    File.AppendAllText(LogPath, line);
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
            }
        }
    }

    internal static class LauncherLogRecord {
        /// <summary>
        /// A plain token comes back unchanged. An encoded token ("~N:...") is not decoded here and
        /// gives null, so callers fall back to their configured value.
        /// </summary>
        public static string DecodeValue(string token) {
            if (token == null || token.StartsWith("~", StringComparison.Ordinal)) return null;
            return token;
        }
    }
}
