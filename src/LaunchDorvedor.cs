/*
 * Holds the launcher's fixed window geometry, its settings from launcher.ini, a TCP reachability
 * probe, first-run detection and shortcut creation. LauncherConfig.Load starts from built-in
 * defaults and overrides them line by line from launcher.ini, decoding any "~count:Base64" address
 * through DecodeAddress. EncodeLegacyAddresses and ForgetProductionGateway rewrite the same file
 * through a temporary file and File.Replace; both return false on I/O, access or encoding errors
 * instead of throwing. Shortcuts either resolves the WScript.Shell COM object and wraps it in a
 * ShortcutWriter delegate, or takes a writer from the caller, and reports each shortcut's outcome
 * in a ShortcutResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Net.Sockets;

namespace TorriTec.Launcher
{
    /// <summary>
    /// Pixel geometry for a 700 x 450 window; the menu methods derive their rectangles from a row
    /// count, so a menu's height grows with the number of entries it shows.
    /// </summary>
    internal static class SkinLayout
    {
        public const int WindowWidth = 700;
        public const int WindowHeight = 450;
        /// <summary>
        /// RoundButtonCentre sits at the middle of RoundButton: 518 + 145 / 2 ≈ 590 and 286 + 146 /
        /// 2 = 359.
        /// </summary>
        public const int RoundButtonRadius = 66;
        public const int NewsDateColumn = 42;
        public const int NewsRowHeight = 16;
        public const int BarLeft = 52;
        public const int BarWidth = 440;
        public const int BarHeight = 26;
        public const int LanguageMenuWidth = 168;
        public const int LanguageMenuHeader = 24;
        public const int LanguageMenuRow = 25;
        public const int LanguageMenuPadding = 6;
        public const int LanguageMenuFooter = 14;
        public const int RouteMenuWidth = 228;
        public const int RouteMenuHeader = 24;
        public const int RouteMenuRow = 26;
        public const int RouteMenuFooter = 26;
        public const int RouteMenuPadding = 6;

        public static readonly Rectangle CloseBox = new Rectangle(670, 8, 20, 18);
        public static readonly Rectangle RoundButton = new Rectangle(518, 286, 145, 146);
        public static readonly Point RoundButtonCentre = new Point(590, 359);
        public static readonly Rectangle NoticeFrame = new Rectangle(47, 178, 303, 128);
        public static readonly Rectangle NoticeBody = new Rectangle(68, 207, 262, 94);
        public static readonly Rectangle CurrentFileLabel = new Rectangle(52, 340, 250, 14);
        public static readonly Rectangle CurrentFileValue = new Rectangle(302, 340, 190, 14);
        /// <summary>
        /// The label and value above it span the same 250 + 190 = 440 px as BarWidth.
        /// </summary>
        public static readonly Rectangle CurrentTrough = new Rectangle(BarLeft, 355, BarWidth, BarHeight);
        public static readonly Rectangle TotalLabel = new Rectangle(52, 384, 250, 14);
        public static readonly Rectangle TotalValue = new Rectangle(302, 384, 190, 14);
        public static readonly Rectangle TotalTrough = new Rectangle(BarLeft, 399, BarWidth, BarHeight);
        public static readonly Rectangle StatusLabel = new Rectangle(52, 429, 240, 14);
        public static readonly Rectangle WebsiteLink = new Rectangle(292, 429, 200, 14);
        public static readonly Rectangle LanguageButton = new Rectangle(616, 6, 46, 22);
        public static readonly Rectangle LanguageButtonFlag = new Rectangle(619, 8, 30, 18);
        public static readonly Rectangle RouteButton = new Rectangle(362, 6, 124, 22);

        /// <summary>
        /// The menu's right edge lines up with the language button's right edge, and the menu opens
        /// 5 px below the button. Example for 3 rows: X = 662 - 168 = 494, Y = 28 + 5 = 33, height
        /// = 24 + 3 * 25 + 6 = 105.
        /// </summary>
        public static Rectangle LanguageMenu(int rows)
        {
            return new Rectangle(LanguageButton.Right - LanguageMenuWidth, LanguageButton.Bottom + 5,
                LanguageMenuWidth, LanguageMenuHeader + rows * LanguageMenuRow + LanguageMenuPadding);
        }

        /// <summary>
        /// Rows start below the header and are inset by the padding on both sides. For 3 rows,
        /// index 0 is at (500, 57) with width 156. The index is not range-checked, so any caller
        /// must keep it below rows.
        /// </summary>
        public static Rectangle LanguageMenuRowBounds(int rows, int index)
        {
            Rectangle menu = LanguageMenu(rows);
            return new Rectangle(menu.X + LanguageMenuPadding, menu.Y + LanguageMenuHeader + index * LanguageMenuRow,
                menu.Width - LanguageMenuPadding * 2, LanguageMenuRow);
        }

        /// <summary>
        /// Adds the footer height plus one more padding to the plain menu, 20 px in all, so a 3-row
        /// menu grows from 105 to 125 px.
        /// </summary>
        public static Rectangle LanguageMenuWithFooter(int rows)
        {
            Rectangle menu = LanguageMenu(rows);
            return new Rectangle(menu.X, menu.Y, menu.Width, menu.Height + LanguageMenuFooter + LanguageMenuPadding);
        }

        /// <summary>
        /// The footer starts 2 px below the last row. For 3 rows that gives Y = 33 + 24 + 75 + 2 =
        /// 134 with height 14, so it ends at 148, inside the 158 px bottom of
        /// LanguageMenuWithFooter.
        /// </summary>
        public static Rectangle LanguageMenuFooterBounds(int rows)
        {
            Rectangle menu = LanguageMenu(rows);
            return new Rectangle(menu.X + LanguageMenuPadding,
                menu.Y + LanguageMenuHeader + rows * LanguageMenuRow + 2,
                menu.Width - LanguageMenuPadding * 2, LanguageMenuFooter);
        }

        /// <summary>
        /// Unlike the language menu, this one is left-aligned with its button at X 362. The footer
        /// adds its 26 px plus 4 px of spacing only when hasFooter is true. Example with 2 rows and
        /// a footer: 24 + 2 * 26 + 6 + 30 = 112.
        /// </summary>
        public static Rectangle RouteMenu(int rows, bool hasFooter)
        {
            int height = RouteMenuHeader + rows * RouteMenuRow + RouteMenuPadding + (hasFooter ? RouteMenuFooter + 4 : 0);
            return new Rectangle(RouteButton.X, RouteButton.Bottom + 5, RouteMenuWidth, height);
        }

        /// <summary>
        /// Uses the same menu origin as RouteMenu, so hasFooter changes only the menu's height and
        /// not the row positions. Example with 2 rows: index 1 is at (368, 83) with width 216.
        /// </summary>
        public static Rectangle RouteMenuRowBounds(int rows, bool hasFooter, int index)
        {
            Rectangle menu = RouteMenu(rows, hasFooter);
            return new Rectangle(menu.X + RouteMenuPadding, menu.Y + RouteMenuHeader + index * RouteMenuRow,
                menu.Width - RouteMenuPadding * 2, RouteMenuRow);
        }

        /// <summary>
        /// The footer starts 4 px below the last row. For 2 rows with a footer, Y = 33 + 24 + 52 +
        /// 4 = 113 and the bottom is 139, inside the 145 px menu bottom.
        /// </summary>
        public static Rectangle RouteMenuFooterBounds(int rows, bool hasFooter)
        {
            Rectangle menu = RouteMenu(rows, hasFooter);
            return new Rectangle(menu.X + RouteMenuPadding, menu.Y + RouteMenuHeader + rows * RouteMenuRow + 4,
                menu.Width - RouteMenuPadding * 2, RouteMenuFooter);
        }
    }

    /// <summary>
    /// The field initialisers are the defaults. Load builds a fresh instance and overwrites only
    /// the keys it finds, and it reads a second fresh instance to restore the host and port pair.
    /// </summary>
    internal sealed class LauncherConfig
    {
        /// <summary>
        /// The encoded defaults are decoded on every construction, so a malformed constant would
        /// make every new LauncherConfig throw LauncherException.
        /// </summary>
        public string UpdateBaseUrl = DecodeAddress(ProductionUpdateBase);
        public string WebsiteUrl = WebsiteNews.SiteRoot;
        public string ServerName = "dorvedor";
        public string GameServerHost = DecodeAddress("~15:c6vgDj91qtgJQHGf0QM3");
        public int GameServerPort = 20001;
        public string AuthApiUrl = "";
        /// <summary>
        /// Defaults to false and is turned on only by the values Load accepts for
        /// allowinsecuretransport.
        /// </summary>
        public bool AllowInsecureTransport;
        internal const string ProductionUpdateBase = "~30:qh6SAnWv3g0+dqvZCkB1o9QLPGqczgIxp9gIPnWk";
        internal const string ProductionUpdateOrigin = "~29:qh6SAnWv3g0+dqvZCz91o9QMRXOk2wqAseEXTn0=";

        /// <summary>
        /// Lower-case hex SHA-256 digests that IsPinnedProductionGateway compares host names
        /// against, so the hosts themselves never appear in plain text here.
        /// </summary>
        private static readonly string[] PinnedProductionGatewaySha256 = new[]
        {
            "36c091bc436fefb8f23b3b554593ef30bf4e8d69ea99e52d3bd2a835d71a3fa9",
            "82f1b140884df38c9bb4b9edb437381ff30e6c3839d26102816d5d3adb4ebc6f"
        };

        /// <summary>
        /// Accepts only the exact form EncodeAddress writes, "~" then a decimal byte count, ":" and
        /// Base64. A value without a leading "~" is returned unchanged, so plain addresses in
        /// launcher.ini still work.
        /// </summary>
        internal static string DecodeAddress(string value)
        {
            if (!value.StartsWith("~", StringComparison.Ordinal))
            {
                return value;
            }
            try
            {
                int colon = value.IndexOf(':');
                int expectedLength;
                // colon < 2 demands at least one digit before the colon. NumberStyles.None rejects
                // signs and whitespace, and the 1 MiB cap bounds the stated length before any
                // Base64 is decoded.
                if (colon < 2 || !int.TryParse(value.Substring(1, colon - 1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out expectedLength) || expectedLength > 1048576)
                {
                    throw new FormatException();
                }
                byte[] encrypted = Convert.FromBase64String(value.Substring(colon + 1));
                if (encrypted.Length != expectedLength) { throw new FormatException(); }
                // The throwing UTF8Encoding turns invalid decrypted bytes into a
                // DecoderFallbackException, which is caught below instead of yielding replacement
                // characters.
                string decoded = new UTF8Encoding(false, true).GetString(TenCipher.Decrypt(encrypted));
                // The round trip rejects any encoding other than the exact one EncodeAddress
                // produces. For example, a count written with a leading zero such as "~015:"
                // parses as 15 but re-encodes as "~15:", so it fails.
                if (!string.Equals(EncodeAddress(decoded), value, StringComparison.Ordinal)) { throw new FormatException(); }
                return decoded;
            }
            catch (FormatException exception)
            {
                // Both decode failure kinds surface as the same LauncherException, with the
                // original exception kept as the inner exception.
                throw new LauncherException("Invalid encoded launcher address.", exception);
            }
            catch (DecoderFallbackException exception)
            {
                throw new LauncherException("Invalid encoded launcher address.", exception);
            }
        }

        /// <summary>
        /// The prefix is the plaintext's UTF-8 byte count. A 12-byte host name yields "~12:"
        /// followed by the Base64 of the encrypted bytes.
        /// </summary>
        internal static string EncodeAddress(string value)
        {
            byte[] encrypted = TenCipher.Encrypt(Encoding.UTF8.GetBytes(value));
            return "~" + Encoding.UTF8.GetByteCount(value).ToString(CultureInfo.InvariantCulture) +
                ":" + Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Rewrites plain values of updatebaseurl, websiteurl and gameserverhost in launcher.ini
        /// into the encoded form. It returns true only when at least one line changed and the new
        /// file replaced the old one.
        /// </summary>
        internal static bool EncodeLegacyAddresses(string root)
        {
            string path = Path.Combine(root, "launcher.ini");
            string temporaryPath = null;
            try
            {
                FileInfo ini = new FileInfo(path);
                // Missing files, files over 64 KiB, read-only files and reparse points are left
                // untouched.
                if (!ini.Exists || ini.Length > 64 * 1024 ||
                    (ini.Attributes & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint)) != 0)
                {
                    return false;
                }
                string text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path));
                // Splitting on '\n' alone leaves any '\r' at the end of each line. IniPair trims
                // it for parsing, and the rewrite below keeps it, so CRLF line endings survive the
                // join.
                string[] lines = text.Split(new char[] { '\n' });
                bool changed = false;
                for (int index = 0; index < lines.Length; index++)
                {
                    string key, value;
                    if (!IniPair(lines[index], out key, out value) || (key != "updatebaseurl" && key != "websiteurl" && key != "gameserverhost")) { continue; }
                    // Empty values and values that already start with "~" are skipped, so running
                    // this twice changes nothing the second time.
                    if (value.Length == 0 || value[0] == '~') { continue; }
                    // A pinned production host stays plain; Load swaps it back to the built-in
                    // host and port anyway.
                    if (key == "gameserverhost" && IsPinnedProductionGateway(value)) { continue; }
                    string host = value;
                    Uri parsedUrl;
                    // For the two URL keys only the URI host is checked for loopback. A URL that
                    // does not parse as absolute is left as written.
                    if (key != "gameserverhost")
                    {
                        if (!Uri.TryCreate(value, UriKind.Absolute, out parsedUrl)) { continue; }
                        host = parsedUrl.Host;
                    }
                    if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
                    {
                        // A loopback server is installation-specific and is left as written.
                        continue;
                    }
                    IPAddress literal;
                    if (IPAddress.TryParse(host, out literal) && IPAddress.IsLoopback(literal))
                    {
                        continue;
                    }
                    // IniPair has already found a key before '=', so separator is positive here.
                    // The BOM or leading spaces before the key stay in the untouched prefix.
                    int separator = lines[index].IndexOf('=');
                    int valueStart = separator + 1;
                    // Only the span between the whitespace around the value is replaced. For
                    // example, "Key = value\r" keeps "Key = " and the trailing "\r" around the
                    // encoded text.
                    while (valueStart < lines[index].Length && char.IsWhiteSpace(lines[index][valueStart])) { valueStart++; }
                    int valueEnd = lines[index].Length;
                    while (valueEnd > valueStart && char.IsWhiteSpace(lines[index][valueEnd - 1])) { valueEnd--; }
                    lines[index] = lines[index].Substring(0, valueStart) + EncodeAddress(value) + lines[index].Substring(valueEnd);
                    changed = true;
                }
                if (!changed) { return false; }
                // A unique temporary name in the same folder keeps concurrent runs from sharing a
                // scratch file. File.Replace needs the destination to exist, which the check above
                // ensures.
                temporaryPath = path + ".tmp." + Guid.NewGuid().ToString("N");
                File.WriteAllBytes(temporaryPath, new UTF8Encoding(false).GetBytes(string.Join("\n", lines)));
                File.Replace(temporaryPath, path, null);
                // File.Replace has consumed the temporary file, so clearing the path stops the
                // finally block from deleting anything.
                temporaryPath = null;
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (DecoderFallbackException) { return false; }
            finally
            {
                // This runs only when writing or replacing failed. Cleanup errors are swallowed so
                // that the catch result, false, still stands.
                if (temporaryPath != null)
                {
                    try { File.Delete(temporaryPath); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// Hashes the trimmed host as UTF-8 and compares the lower-case hex digest exactly.
        /// Matching is case-sensitive, so a host that differs only in letter case does not match.
        /// Empty names and names over 255 characters return false without hashing.
        /// </summary>
        internal static bool IsPinnedProductionGateway(string host)
        {
            if (string.IsNullOrEmpty(host) || host.Length > 255) { return false; }
            byte[] digest;
            using (SHA256 sha256 = SHA256.Create())
            {
                digest = sha256.ComputeHash(Encoding.UTF8.GetBytes(host.Trim()));
            }
            StringBuilder hex = new StringBuilder(64);
            foreach (byte b in digest) { hex.Append(b.ToString("x2", CultureInfo.InvariantCulture)); }
            return Array.IndexOf(PinnedProductionGatewaySha256, hex.ToString()) >= 0;
        }

        /// <summary>
        /// Checks every gameserverhost entry for a pinned production host. If any matches, it
        /// rewrites launcher.ini without a single gameserverhost or gameserverport line, so the
        /// defaults apply on the next Load.
        /// </summary>
        public static bool ForgetProductionGateway(string root)
        {
            string path = Path.Combine(root, "launcher.ini");
            try
            {
                FileInfo ini = new FileInfo(path);
                if (!ini.Exists || ini.Length > 64 * 1024 ||
                    (ini.Attributes & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint)) != 0)
                {
                    return false;
                }
                string text = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path));
                string[] lines = text.Split(new char[] { '\n' });
                bool stored = false;
                foreach (string raw in lines)
                {
                    string key, value;
                    // DecodeAddress can throw LauncherException for a malformed entry; the catch
                    // below turns that into false before anything is written.
                    if (IniPair(raw, out key, out value) && key == "gameserverhost" && IsPinnedProductionGateway(DecodeAddress(value)))
                    {
                        stored = true;
                    }
                }
                if (!stored) { return false; }
                List<string> kept = new List<string>();
                foreach (string candidate in lines)
                {
                    string key, value;
                    // Every host and port line is dropped, including non-pinned duplicates,
                    // because the two keys belong together as a pair.
                    if (IniPair(candidate, out key, out value) && (key == "gameserverhost" || key == "gameserverport"))
                    {
                        continue;
                    }
                    kept.Add(candidate);
                }
                string scratch = path + ".tmp";
                File.WriteAllBytes(scratch, new UTF8Encoding(false).GetBytes(string.Join("\n", kept.ToArray())));
                File.Replace(scratch, path, null);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (LauncherException) { return false; }
            catch (DecoderFallbackException) { return false; }
        }

        /// <summary>
        /// Shared line parser for the rewriting methods. It trims the line, strips a leading BOM,
        /// skips '#' and ';' comments, and rejects lines with no key before '='. It returns the key
        /// in lower case and the value trimmed, possibly empty.
        /// </summary>
        private static bool IniPair(string raw, out string key, out string value)
        {
            key = null;
            value = null;
            string trimmed = raw.Trim().TrimStart('\uFEFF');
            if (trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == ';') { return false; }
            int separator = trimmed.IndexOf('=');
            if (separator <= 0) { return false; }
            key = trimmed.Substring(0, separator).Trim().ToLowerInvariant();
            value = trimmed.Substring(separator + 1).Trim();
            return true;
        }

        /// <summary>
        /// A missing file yields the defaults. Unknown keys are ignored, and when a key repeats,
        /// the later line wins.
        /// </summary>
        public static LauncherConfig Load(string root)
        {
            LauncherConfig configuration = new LauncherConfig();
            string path = Path.Combine(root, "launcher.ini");
            if (!File.Exists(path))
            {
                return configuration;
            }

            bool productionGatewayStored = false;
            // ReadAllLines splits CRLF and LF lines and drops a UTF-8 BOM, so the key on the first
            // line parses normally.
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';')
                {
                    continue;
                }
                int separator = line.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, separator).Trim().ToLowerInvariant();
                string value = line.Substring(separator + 1).Trim();
                switch (key)
                {
                    case "updatebaseurl":
                        // A malformed encoded value makes DecodeAddress throw LauncherException
                        // out of Load.
                        value = DecodeAddress(value);
                        // A stored copy of the old update origin is replaced by the
                        // current production base; any other address is kept.
                        Uri decodedUrl;
                        string productionOrigin = DecodeAddress(ProductionUpdateOrigin);
                        // The comparison allows for AbsoluteUri adding a trailing "/" to a bare
                        // origin, so a stored value with or without that slash is recognised.
                        configuration.UpdateBaseUrl = Uri.TryCreate(value, UriKind.Absolute, out decodedUrl) &&
                            (decodedUrl.AbsoluteUri == productionOrigin || decodedUrl.AbsoluteUri + "/" == productionOrigin) ?
                            DecodeAddress(ProductionUpdateBase) : value;
                        break;
                    case "websiteurl":
                        configuration.WebsiteUrl = DecodeAddress(value);
                        break;
                    case "servername":
                        configuration.ServerName = value;
                        break;
                    case "gameserverhost":
                        value = DecodeAddress(value);
                        // Only a non-pinned host is stored. A pinned one just sets the flag, and
                        // the host and port are restored after the loop.
                        if (!IsPinnedProductionGateway(value))
                        {
                            configuration.GameServerHost = value;
                            break;
                        }
                        productionGatewayStored = true;
                        break;
                    case "gameserverport":
                        int port;
                        // NumberStyles.None rejects signs and spaces. A value outside 1 to 65535
                        // or one that does not parse keeps the default port 20001.
                        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out port) && port > 0 && port <= 65535)
                        {
                            configuration.GameServerPort = port;
                        }
                        break;
                    case "allowinsecuretransport":
                        // Only "1" or "true" in any letter case enable it. Any other value,
                        // including "yes", sets it back to false.
                        configuration.AllowInsecureTransport = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "authapiurl":
                        configuration.AuthApiUrl = DecodeAddress(value);
                        break;
                }
            }
            // This runs after the loop, so it overrides a gameserverport line regardless of where
            // that line sits in the file.
            if (productionGatewayStored)
            {
                // A production endpoint takes host and port as a pair.
                LauncherConfig defaults = new LauncherConfig();
                configuration.GameServerHost = defaults.GameServerHost;
                configuration.GameServerPort = defaults.GameServerPort;
            }
            // This runs last, so the default, a stored value and a replaced origin all end with
            // '/'.
            if (!configuration.UpdateBaseUrl.EndsWith("/"))
            {
                configuration.UpdateBaseUrl += "/";
            }
            return configuration;
        }
    }

    /// <summary>
    /// CanConnect is the same probe as TryConnectTimed with the timing discarded.
    /// </summary>
    internal static class GameServerAvailability
    {
        public static bool CanConnect(string host, int port, int timeoutMs)
        {
            int rttMs;
            return TryConnectTimed(host, port, timeoutMs, out rttMs);
        }

        // Times the TCP connect to the game server.
        public static bool TryConnectTimed(string host, int port, int timeoutMs, out int rttMs)
        {
            // rttMs stays -1 on every false return.
            rttMs = -1;
            // Invalid arguments return false without touching the network.
            if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535 || timeoutMs <= 0)
            {
                return false;
            }
            try
            {
                // The stopwatch starts before BeginConnect, so the measured time includes name
                // resolution and socket setup, not only the TCP handshake.
                Stopwatch stopwatch = Stopwatch.StartNew();
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult result = client.BeginConnect(host, port, null, null);
                    using (WaitHandle wait = result.AsyncWaitHandle)
                    {
                        // On timeout the method returns false, and disposing the TcpClient ends
                        // the pending attempt.
                        if (!wait.WaitOne(timeoutMs))
                        {
                            return false;
                        }
                        // EndConnect rethrows a refused or failed connection as SocketException,
                        // which the catch below turns into false.
                        client.EndConnect(result);
                        if (!client.Connected)
                        {
                            return false;
                        }
                        // The result is clamped to at least 1 ms, so a fast local connect never
                        // reports 0.
                        rttMs = (int)Math.Max(1L, stopwatch.ElapsedMilliseconds);
                        return true;
                    }
                }
            }
            catch (SocketException) { return false; }
        }
    }

    /// <summary>
    /// Recognises a launcher started from a folder that holds no installed game.
    /// Everything here is a local, offline fact about the directory it is standing in.
    /// </summary>
    internal static class FirstRun
    {
        public const string InstallSubdirectory = "games\\torritec";
        public const string StateDirectoryName = ".dorvedor-update";
        public const string LauncherFileName = "LaunchDorvedor.exe";

        public static string PlannedTarget(string root)
        {
            string drive = Path.GetPathRoot(Path.GetFullPath(root));
            // A drive root looks like "D:\". A UNC root or an unknown root falls back to the
            // system drive. Example: "D:\Downloads\Dorvedor" gives "D:\games\torritec".
            if (drive == null || drive.Length < 3 || drive[1] != ':')
            {
                // Where there is no system folder (Mono), the root's own drive is kept.
                string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
                if (system.Length != 0) drive = Path.GetPathRoot(system);
            }
            return Path.Combine(drive, InstallSubdirectory);
        }

        // True only when the folder holds neither game executable nor update
        // state, so nothing has been installed here yet.
        public static bool IsInstallerContext(string root, out string suggestedTarget)
        {
            // suggestedTarget is assigned before any check, so callers receive it even when the
            // method returns false.
            suggestedTarget = PlannedTarget(root);
            string brandedExe = Path.Combine(root, GameImage.BrandedName);
            string legacyExe = Path.Combine(root, GameImage.LegacyName);
            if (File.Exists(brandedExe) || File.Exists(legacyExe))
            {
                return false;
            }
            if (Directory.Exists(Path.Combine(root, StateDirectoryName)))
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Counts created shortcuts and collects distinct failure names. Recording the same name twice
    /// counts it once, so nested handlers may each record without double counting.
    /// </summary>
    internal sealed class ShortcutResult
    {
        private readonly List<string> _failures = new List<string>();

        public int Created { get; private set; }
        public int Failed { get { return _failures.Count; } }
        public bool HasFailures { get { return _failures.Count != 0; } }
        public string FailureMessage
        {
            get
            {
                if (_failures.Count == 0) { return string.Empty; }
                // With two failures the message reads "The Start Menu and Desktop shortcuts could
                // not be created."; with more names, each pair is joined by " and ".
                if (_failures.Count == 1) { return "The " + _failures[0] + " shortcut could not be created."; }
                return "The " + string.Join(" and ", _failures.ToArray()) + " shortcuts could not be created.";
            }
        }

        internal string[] FailureNames { get { return _failures.ToArray(); } }

        internal void RecordCreated() { Created++; }
        internal void RecordFailure(string name) { if (!_failures.Contains(name)) { _failures.Add(name); } }
    }

    internal static class Shortcuts
    {
        /// <summary>
        /// Separates the writing of a link from the path logic, so CreateForPaths can run with any
        /// writer instead of the COM shell.
        /// </summary>
        internal delegate void ShortcutWriter(string linkPath, string targetPath, string workingDirectory);

        /// <summary>
        /// Resolves WScript.Shell by ProgID and late-binds to it with dynamic. If the object cannot
        /// be created, every requested shortcut is recorded as failed and none is attempted. No
        /// request or an empty path returns an empty result.
        /// </summary>
        public static ShortcutResult Create(string exePath, bool startMenu, bool desktop)
        {
            var result = new ShortcutResult();
            if (string.IsNullOrEmpty(exePath) || (!startMenu && !desktop))
            {
                return result;
            }

            Type shellType;
            ShortcutWriter writer;
            try
            {
                shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                {
                    throw new LauncherException("WScript.Shell is unavailable.");
                }
                dynamic shell = Activator.CreateInstance(shellType);
                // The lambda captures one shell instance, which both shortcuts reuse.
                writer = (linkPath, targetPath, workingDirectory) =>
                {
                    dynamic shortcut = shell.CreateShortcut(linkPath);
                    shortcut.TargetPath = targetPath;
                    shortcut.WorkingDirectory = workingDirectory;
                    shortcut.Description = "TorriTec";
                    // ",0" selects the first icon in the executable itself.
                    shortcut.IconLocation = targetPath + ",0";
                    shortcut.Save();
                };
            }
            catch (Exception)
            {
                if (startMenu) { result.RecordFailure("Start Menu"); }
                if (desktop) { result.RecordFailure("Desktop"); }
                return result;
            }

            if (startMenu) { CreateStartMenu(result, exePath, writer); }
            if (desktop) { CreateDesktop(result, exePath, writer); }
            return result;
        }

        /// <summary>
        /// Link paths come from the caller. An empty path skips that shortcut without recording a
        /// failure, and a missing writer or exe path returns an empty result.
        /// </summary>
        internal static ShortcutResult CreateForPaths(string exePath, string startMenuLink, string desktopLink, ShortcutWriter writer)
        {
            var result = new ShortcutResult();
            if (string.IsNullOrEmpty(exePath) || writer == null)
            {
                return result;
            }
            if (!string.IsNullOrEmpty(startMenuLink))
            {
                CreateOne(result, "Start Menu", startMenuLink, exePath, writer);
            }
            if (!string.IsNullOrEmpty(desktopLink))
            {
                CreateOne(result, "Desktop", desktopLink, exePath, writer);
            }
            return result;
        }

        /// <summary>
        /// A failure to resolve the Programs folder is recorded as "Start Menu". CreateOne records
        /// its own failures, and deduplication keeps the name counted once.
        /// </summary>
        private static void CreateStartMenu(ShortcutResult result, string exePath, ShortcutWriter writer)
        {
            try
            {
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                if (string.IsNullOrEmpty(programs))
                {
                    throw new IOException("The Programs folder is unavailable.");
                }
                // The "TorriTec" subfolder under Programs is created by CreateOne before the
                // link is written.
                CreateOne(result, "Start Menu", Path.Combine(programs, "TorriTec", "TorriTec.lnk"), exePath, writer);
            }
            catch (Exception)
            {
                result.RecordFailure("Start Menu");
            }
        }

        private static void CreateDesktop(ShortcutResult result, string exePath, ShortcutWriter writer)
        {
            try
            {
                // DesktopDirectory is the file-system folder behind the desktop; an empty result
                // is treated as a failure.
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrEmpty(desktop))
                {
                    throw new IOException("The Desktop folder is unavailable.");
                }
                CreateOne(result, "Desktop", Path.Combine(desktop, "TorriTec.lnk"), exePath, writer);
            }
            catch (Exception)
            {
                result.RecordFailure("Desktop");
            }
        }

        /// <summary>
        /// Creates the link's parent folder first, then writes the link with the executable's
        /// folder as its working directory. Created increases only after the writer returns, and
        /// any exception records the shortcut's name as failed.
        /// </summary>
        private static void CreateOne(ShortcutResult result, string name, string linkPath, string exePath, ShortcutWriter writer)
        {
            try
            {
                string directory = Path.GetDirectoryName(linkPath);
                if (string.IsNullOrEmpty(directory))
                {
                    throw new IOException("The shortcut folder is unavailable.");
                }
                Directory.CreateDirectory(directory);
                writer(linkPath, exePath, Path.GetDirectoryName(exePath));
                result.RecordCreated();
            }
            catch (Exception)
            {
                result.RecordFailure(name);
            }
        }
    }
}
