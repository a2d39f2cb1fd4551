/*
 * Maps a fixed set of eight two-letter language codes to native display labels and stores the
 * chosen code as a single "language=<code>" line in language.ini under a caller-supplied root.
 * Every lookup is an exact, case-sensitive ordinal match against the Languages table. LoadCode
 * falls back to "en" on any unexpected file state. SaveCode writes the record LoadCode accepts.
 * InstallerCode picks a code from a "--language" argument pair first, then the saved file, then
 * the current UI culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TorriTec.Launcher {
    internal sealed class GameLanguage {
        public const string DefaultCode = "en";
        public const string PreferenceFileName = "language.ini";
        /// <summary>
        /// Lists the same eight codes in the same order as Languages; FromCode and the other
        /// lookups consult Languages, not this array.
        /// </summary>
        public static readonly string[] Codes =
            new string[] { "ru", "en", "de", "es", "fr", "pl", "pt", "tr" };

        // Russian, English, German, Spanish, French, Polish, Portuguese, and Turkish.
        // The fallback stays English; visible labels remain native.
        private static readonly GameLanguage[] Languages = new GameLanguage[] {
            new GameLanguage("ru", "Русский"),
            new GameLanguage("en", "English"),
            new GameLanguage("de", "Deutsch"),
            new GameLanguage("es", "Español"),
            new GameLanguage("fr", "Français"),
            new GameLanguage("pl", "Polski"),
            new GameLanguage("pt", "Português"),
            new GameLanguage("tr", "Türkçe")
        };
        public readonly string Code;
        public readonly string Label;

        /// <summary>
        /// Private, so the eight table entries are the only instances; reference equality is
        /// therefore enough for List.Contains in Available.
        /// </summary>
        private GameLanguage(string code, string label) {
            Code = code;
            Label = label;
        }

        /// <summary>
        /// Any code that formats a GameLanguage, such as a list control, shows the native label
        /// rather than the code.
        /// </summary>
        public override string ToString() {
            return Label;
        }

        public static bool IsCode(string code) {
            return FromCode(code) != null;
        }

        /// <summary>
        /// The match is ordinal and exact, so "EN" or "en-US" return null, as does null.
        /// </summary>
        public static GameLanguage FromCode(string code) {
            if (code == null) {
                return null;
            }
            foreach (GameLanguage language in Languages) {
                if (string.Equals(language.Code, code, StringComparison.Ordinal)) {
                    return language;
                }
            }
            return null;
        }

        /// <summary>
        /// Drops unknown codes and duplicates while keeping first-seen order; {"de","xx","de","en"}
        /// yields [Deutsch, English], and a null array yields an empty list.
        /// </summary>
        public static List<GameLanguage> Available(string[] codes) {
            List<GameLanguage> output = new List<GameLanguage>();
            if (codes == null) {
                return output;
            }
            foreach (string code in codes) {
                GameLanguage language = FromCode(code);
                if (language != null && !output.Contains(language)) {
                    output.Add(language);
                }
            }
            return output;
        }

        public static string LoadCode(string root) {
            string path = Path.Combine(root, PreferenceFileName);
            try {
                FileInfo file = new FileInfo(path);
                // Missing files, files over 64 bytes and reparse points are never read and give
                // "en".
                if (!file.Exists || file.Length > 64 ||
                    (file.Attributes & FileAttributes.ReparsePoint) != 0) {
                    return DefaultCode;
                }
                // The strict UTF-8 decoder throws on invalid bytes; its DecoderFallbackException
                // derives from ArgumentException, so the catch below turns it into the default.
                string[] lines = File.ReadAllLines(path, new UTF8Encoding(false, true));
                // ReadAllLines splits on LF or CRLF and ignores one trailing newline, so
                // "language=de\r\n" is one line; the value must match exactly, so "language= de"
                // falls through to "en".
                if (lines.Length == 1 && lines[0].StartsWith("language=", StringComparison.Ordinal)) {
                    string code = lines[0].Substring("language=".Length);
                    if (IsCode(code)) {
                        return code;
                    }
                }
            } catch (IOException) {
                // An unreadable preference falls back to the default language.
            } catch (UnauthorizedAccessException) {
            } catch (ArgumentException) {
            }
            return DefaultCode;
        }

        /// <summary>
        /// The first "--language" followed by a known code wins; an unknown value is skipped and
        /// scanning continues, and a trailing "--language" with no value is ignored.
        /// </summary>
        public static string InstallerCode(string[] args, string root) {
            for (int i = 0; args != null && i + 1 < args.Length; i++) {
                if (string.Equals(args[i], "--language", StringComparison.Ordinal) &&
                    IsCode(args[i + 1])) {
                    return args[i + 1];
                }
            }
            try {
                // Once the file exists its result is final, so a malformed file yields "en" rather
                // than the culture fallback.
                if (root != null && File.Exists(Path.Combine(root, PreferenceFileName))) {
                    return LoadCode(root);
                }
            } catch (ArgumentException) {
            }
            // A "de-DE" culture gives "de"; a culture outside the table, such as "ja", gives "en".
            string culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return IsCode(culture) ? culture : DefaultCode;
        }

        public static void SaveCode(string root, string code) {
            // Unknown codes are refused before any file is touched, and an existing reparse point
            // at the path is refused rather than written through; otherwise the file is
            // overwritten.
            if (!IsCode(code)) {
                throw new ArgumentException("Unknown game language.", "code");
            }
            string path = Path.Combine(root, PreferenceFileName);
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("Game language preference is a reparse point.");
            }
            // No BOM. LF or CRLF is accepted by LoadCode, but the launcher writes an explicit CRLF record.
            File.WriteAllText(path, "language=" + code + "\r\n", new UTF8Encoding(false));
        }
    }

}
