/*
 * Macro support: a three-slot profile stored as macros.json, a validator, a fixed key table, a
 * preset, an Oscar .amc importer and the look of the macro windows. MacroStore runs MacroValidator
 * both after loading and before saving, so only profiles that pass validation are returned or
 * written. MacroValidator and MacroAmcImporter resolve keys through MacroKeys, whose table links
 * key names, scan codes and virtual-key codes. The importer builds one slot and checks it by
 * placing it in a default profile, so it obeys the same rules as the slots in macros.json.
 * MacroSkin caches art loaded through Skin.LoadImage and draws nine-slice frames for the windows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Xml;

namespace TorriTec.Launcher {
    /// <summary>
    /// The three macro slots kept in macros.json. DataMember names are the file's keys.
    /// </summary>
    [DataContract]
    public sealed class MacroProfile {
        /// <summary>
        /// Written into new profiles as Version; the loader and validator do not compare it with
        /// the file's value.
        /// </summary>
        public const int CurrentVersion = 1;
        [DataMember(Name = "version", Order = 0)] public int Version { get; set; }
        [DataMember(Name = "slots", Order = 1)] public List<MacroSlot> Slots { get; set; }

        /// <summary>Three empty, disabled "once" slots.</summary>
        public static MacroProfile CreateDefault() {
            // Names run "Macro 1" to "Macro 3"; these slots pass MacroValidator because they have
            // a valid mode, no trigger key and no steps.
            MacroProfile profile = new MacroProfile { Version = CurrentVersion, Slots = new List<MacroSlot>() };
            for (int i = 0; i < 3; i++)
                profile.Slots.Add(new MacroSlot { Name = "Macro " + (i + 1).ToString(CultureInfo.InvariantCulture),
                    Enabled = false, TriggerKey = 0, Mode = "once", Steps = new List<MacroStep>() });
            return profile;
        }
    }

    [DataContract]
    public sealed class MacroSlot {
        [DataMember(Name = "name", Order = 0)] public string Name { get; set; }
        [DataMember(Name = "enabled", Order = 1)] public bool Enabled { get; set; }
        /// <summary>A virtual-key code, or 0 for no trigger key.</summary>
        [DataMember(Name = "triggerKey", Order = 2)] public int TriggerKey { get; set; }
        /// <summary>"once", "hold" or "toggle".</summary>
        [DataMember(Name = "mode", Order = 3)] public string Mode { get; set; }
        [DataMember(Name = "steps", Order = 4)] public List<MacroStep> Steps { get; set; }
    }

    [DataContract]
    public sealed class MacroStep {
        /// <summary>"keyDown", "keyUp", "mouseDown", "mouseUp" or "delay".</summary>
        [DataMember(Name = "action", Order = 0)] public string Action { get; set; }
        /// <summary>A scan code for keys (bit 8 marks an extended key), 1 to 5 for mouse buttons.</summary>
        [DataMember(Name = "code", Order = 1)] public int Code { get; set; }
        [DataMember(Name = "milliseconds", Order = 2)] public int Milliseconds { get; set; }
    }

    public sealed class MacroValidationException : Exception {
        public MacroValidationException(string message) : base(message) { }
    }

    internal static class MacroValidator {
        private const long DayMilliseconds = 24L * 60 * 60 * 1000;
        internal const string DurationMessage = "Each delay and the complete pass must fit within 24 hours.";

        public static void Validate(MacroProfile profile) {
            // Exactly three slots are required, so a file with two or four slots fails here before
            // any slot is inspected.
            if (profile == null || profile.Slots == null || profile.Slots.Count != 3)
                throw new MacroValidationException("A macro profile needs exactly three slots.");
            for (int index = 0; index < 3; index++) {
                MacroSlot slot = profile.Slots[index];
                string where = "Slot " + (index + 1).ToString(CultureInfo.InvariantCulture) + ": ";
                // Every error message starts with the one-based slot number, for example "Slot 2:
                // ".
                if (slot == null || slot.Name == null || slot.Steps == null)
                    throw new MacroValidationException(where + "the slot is incomplete.");
                // Mode is compared case-sensitively, so "Once" is rejected.
                if (slot.Mode != "once" && slot.Mode != "hold" && slot.Mode != "toggle")
                    throw new MacroValidationException(where + "unknown mode '" + slot.Mode + "'.");
                // A trigger key must appear in MacroKeys by its virtual-key code; 0 means no
                // trigger key and is always allowed.
                if (slot.TriggerKey != 0 && MacroKeys.FromVirtualKey(slot.TriggerKey) == null)
                    throw new MacroValidationException(where + "unknown trigger key.");
                // Keys are kept as scan codes, mouse buttons as negative numbers, so the two never meet.
                HashSet<int> pressed = new HashSet<int>();
                // Kept as long so adding many delays of up to 24 hours cannot overflow before the
                // limit check.
                long pass = 0;
                foreach (MacroStep step in slot.Steps) {
                    if (step == null) throw new MacroValidationException(where + "a step is missing.");
                    bool mouse = step.Action == "mouseDown" || step.Action == "mouseUp";
                    if (step.Action == "delay") {
                        // Each delay must lie between 0 and 86,400,000 ms; the preset's 60, 60 and
                        // 5000 ms delays give a pass of 5120 ms.
                        if (step.Milliseconds < 0 || step.Milliseconds > DayMilliseconds)
                            throw new MacroValidationException(where + DurationMessage);
                        pass += step.Milliseconds;
                        // The running total is checked after every delay, so the first delay that
                        // pushes a pass past 24 hours is the one reported.
                        if (pass > DayMilliseconds) throw new MacroValidationException(where + DurationMessage);
                        continue;
                    }
                    if (step.Action != "keyDown" && step.Action != "keyUp" && !mouse)
                        throw new MacroValidationException(where + "unknown action '" + step.Action + "'.");
                    // Mouse buttons must be 1 to 5; key codes must be scan codes in MacroKeys,
                    // arrow keys included with their bit 8.
                    if (mouse ? step.Code < 1 || step.Code > 5 : MacroKeys.FromScanCode(step.Code) == null)
                        throw new MacroValidationException(where + "unknown key or button code " + step.Code.ToString(CultureInfo.InvariantCulture) + ".");
                    // Example: mouse button 1 becomes -1 and the key with scan code 1 stays 1, so
                    // they are tracked apart.
                    int id = mouse ? -step.Code : step.Code;
                    // A second press of a key already held is not counted twice, so one release
                    // balances it; a release with no press throws.
                    if (step.Action.EndsWith("Down", StringComparison.Ordinal)) pressed.Add(id);
                    else if (!pressed.Remove(id))
                        throw new MacroValidationException(where + "Each press needs a matching release.");
                }
                // A key or button still held at the end of the steps fails the slot, so every pass
                // ends with everything released.
                if (pressed.Count != 0) throw new MacroValidationException(where + "Each press needs a matching release.");
            }
        }
    }

    /// <summary>macros.json: the JSON file of all three slots.</summary>
    internal static class MacroStore {
        public const string FileName = "macros.json";

        /// <summary>
        /// A missing file gives the default profile; it is not written to disk here.
        /// </summary>
        public static MacroProfile Load(string path) {
            if (!File.Exists(path)) return MacroProfile.CreateDefault();
            MacroProfile profile;
            try {
                // Only SerializationException is translated below; I/O errors and a bad cast
                // propagate unchanged.
                using (FileStream stream = File.OpenRead(path))
                    profile = (MacroProfile)new DataContractJsonSerializer(typeof(MacroProfile)).ReadObject(stream);
            } catch (SerializationException ex) {
                throw new MacroValidationException("The macro settings are not valid JSON: " + ex.Message);
            }
            // A file that parses but breaks a rule, such as a missing release, throws
            // MacroValidationException instead of loading.
            MacroValidator.Validate(profile);
            return profile;
        }

        public static void Save(string path, MacroProfile profile) {
            // Validating first means an invalid profile is never written and the existing file
            // stays as it was.
            MacroValidator.Validate(profile);
            // The JSON is written completely to the side file before the old file is touched; if
            // serialization throws, macros.json is unchanged.
            string temp = path + ".tmp";
            using (FileStream stream = File.Create(temp))
                new DataContractJsonSerializer(typeof(MacroProfile)).WriteObject(stream, profile);
            // File.Move fails when the target exists, so the old file is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }
    }

    internal sealed class MacroKey {
        public readonly string Name;
        /// <summary>Bit 8 marks an extended (E0) key, as the playback expects.</summary>
        public readonly int ScanCode;
        public readonly int VirtualKey;
        internal MacroKey(string name, int scanCode, int virtualKey) { Name = name; ScanCode = scanCode; VirtualKey = virtualKey; }
    }

    internal static class MacroKeys {
        /// <summary>
        /// Built once when the class is first used and shared by every lookup.
        /// </summary>
        public static readonly MacroKey[] All = Build();

        private static MacroKey[] Build() {
            List<MacroKey> keys = new List<MacroKey>();
            // Each row's letters have consecutive scan codes starting at 16, 30 and 44, so 'A'
            // gets 30 and 'S' gets 31.
            string[] rows = { "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" };
            int[] rowStart = { 16, 30, 44 };
            keys.Add(new MacroKey("Tab", 15, 0x09));
            keys.Add(new MacroKey("Ё", 41, 0xC0));
            keys.Add(new MacroKey("Space", 57, 0x20));
            // Digits run 1 to 9 and then 0: digit 10 is named "0", gets scan code 11 and virtual
            // key 0x30.
            for (int digit = 1; digit <= 10; digit++)
                keys.Add(new MacroKey((digit % 10).ToString(CultureInfo.InvariantCulture), digit + 1, 0x30 + digit % 10));
            for (int row = 0; row < rows.Length; row++)
                for (int i = 0; i < rows[row].Length; i++)
                    keys.Add(new MacroKey(rows[row][i].ToString(), rowStart[row] + i, rows[row][i]));
            // F1 to F10 get scan codes 59 to 68, F11 and F12 get 87 and 88; the virtual keys run
            // from 0x70 to 0x7B.
            for (int f = 1; f <= 12; f++)
                keys.Add(new MacroKey("F" + f.ToString(CultureInfo.InvariantCulture), f <= 10 ? 58 + f : 76 + f, 0x6F + f));
            keys.Add(new MacroKey("Esc", 1, 0x1B));
            keys.Add(new MacroKey("Enter", 28, 0x0D));
            keys.Add(new MacroKey("Shift", 42, 0x10));
            keys.Add(new MacroKey("Ctrl", 29, 0x11));
            keys.Add(new MacroKey("Alt", 56, 0x12));
            // Adding 256 sets bit 8, the extended-key flag described on MacroKey.ScanCode.
            keys.Add(new MacroKey("Up", 256 + 0x48, 0x26));
            keys.Add(new MacroKey("Left", 256 + 0x4B, 0x25));
            keys.Add(new MacroKey("Right", 256 + 0x4D, 0x27));
            keys.Add(new MacroKey("Down", 256 + 0x50, 0x28));
            return keys.ToArray();
        }

        /// <summary>
        /// Linear search over the table returning the first match, or null when no key has that
        /// code.
        /// </summary>
        public static MacroKey FromScanCode(int scanCode) {
            foreach (MacroKey key in All) if (key.ScanCode == scanCode) return key;
            return null;
        }

        public static MacroKey FromVirtualKey(int virtualKey) {
            foreach (MacroKey key in All) if (key.VirtualKey == virtualKey) return key;
            return null;
        }
    }

    internal static class MacroPresets {
        /// <summary>Tab (target), ~ (attack), a 5 s wait, repeated until stopped.</summary>
        public static MacroSlot TargetAttackRepeat(int trigger, bool enabled) {
            // Each key is pressed, held for 60 ms and released, so the press-and-release pairing
            // that MacroValidator checks holds.
            List<MacroStep> steps = new List<MacroStep>();
            foreach (int scan in new[] { 15, 41 }) {
                steps.Add(new MacroStep { Action = "keyDown", Code = scan });
                steps.Add(new MacroStep { Action = "delay", Milliseconds = 60 });
                steps.Add(new MacroStep { Action = "keyUp", Code = scan });
            }
            // Scan codes 15 and 41 are the Tab and Ё entries of MacroKeys; with this wait one pass
            // lasts 5120 ms.
            steps.Add(new MacroStep { Action = "delay", Milliseconds = 5000 });
            // Toggle mode, so the slot's trigger key starts and stops the repetition.
            return new MacroSlot { Name = "Tab ~ 5s", Enabled = enabled, TriggerKey = trigger, Mode = "toggle", Steps = steps };
        }
    }

    /// <summary>Colours, fonts and art of the macro windows.</summary>
    internal static class MacroSkin {
        public static readonly Color Ink = Color.FromArgb(17, 16, 14);
        public static readonly Color Gold = Color.FromArgb(214, 176, 96);
        public static readonly Color Body = Color.FromArgb(226, 221, 205);
        public static readonly Color Title = Color.FromArgb(240, 214, 150);
        /// <summary>
        /// A cache of decoded art shared by all callers; the lock in Art guards it across threads.
        /// </summary>
        private static readonly Dictionary<string, Image> art = new Dictionary<string, Image>();
        private static Icon windowIcon;

        /// <summary>
        /// A new Font on every call; the caller owns it and must dispose it.
        /// </summary>
        public static Font Font(float size) { return new Font("Tahoma", size, FontStyle.Bold); }

        public static void Text(Graphics graphics, string text, Font font, Rectangle bounds, Color color, TextFormatFlags flags) {
            TextRenderer.DrawText(graphics, text, font, bounds, color, flags);
        }

        public static Image Art(string name) {
            lock (art) {
                Image image;
                // The first request loads and stores the image; later calls return the same
                // instance, so callers must not dispose it.
                if (!art.TryGetValue(name, out image)) art[name] = image = Skin.LoadImage(name);
                return image;
            }
        }

        public static Icon WindowIcon {
            // Loaded on first use and then reused; unlike Art, this access is not locked.
            get { return windowIcon ?? (windowIcon = Skin.LoadIcon("app.ico")); }
        }

        /// <summary>
        /// Nine-slice drawing: the corners keep their size, the edges and the centre stretch.
        /// </summary>
        public static void Slice(Graphics graphics, string name, Rectangle bounds, Padding edge) {
            // The four cut lines per axis split both the source and the target into three bands;
            // example: a 30×30 image with 10 px edges drawn into 100×50 maps the source middle
            // 10–20 to the target span 10–90.
            Image image = Art(name);
            int[] sx = { 0, edge.Left, image.Width - edge.Right, image.Width };
            int[] sy = { 0, edge.Top, image.Height - edge.Bottom, image.Height };
            int[] dx = { bounds.Left, bounds.Left + edge.Left, bounds.Right - edge.Right, bounds.Right };
            int[] dy = { bounds.Top, bounds.Top + edge.Top, bounds.Bottom - edge.Bottom, bounds.Bottom };
            for (int row = 0; row < 3; row++)
                for (int column = 0; column < 3; column++) {
                    Rectangle target = Rectangle.FromLTRB(dx[column], dy[row], dx[column + 1], dy[row + 1]);
                    // Empty or inverted pieces are skipped, which happens when the bounds are
                    // smaller than the edges or an edge is 0.
                    if (target.Width <= 0 || target.Height <= 0) continue;
                    graphics.DrawImage(image, target, Rectangle.FromLTRB(sx[column], sy[row], sx[column + 1], sy[row + 1]), GraphicsUnit.Pixel);
                }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        /// <summary>Asks for a dark title bar; where dwmapi is absent this does nothing.</summary>
        public static void DarkCaption(IntPtr window) {
            int on = 1;
            // The returned status is ignored; only a missing DLL or entry point is caught, and any
            // other exception propagates.
            try { DwmSetWindowAttribute(window, 20, ref on, sizeof(int)); }
            catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }
    }

    internal sealed class MacroButton : Button {
        private bool primary;

        public MacroButton() {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderColor = MacroSkin.Gold;
            // Assigning through the property applies the dark non-primary colours at construction.
            Primary = false;
        }

        /// <summary>The primary button is filled gold; the others are dark with a gold edge.</summary>
        public bool Primary {
            get { return primary; }
            set {
                primary = value;
                BackColor = value ? MacroSkin.Gold : Color.FromArgb(38, 37, 32);
                ForeColor = value ? MacroSkin.Ink : MacroSkin.Body;
            }
        }
    }

    /// <summary>
    /// Oscar XML .amc files: the KeyDown script's "KeyDown KEY [1]", "KeyUp KEY [1]" and "Delay N ms"
    /// lines, with keys from MacroKeys. RepeatType must be 0 and the KeyUp script empty; repetition is
    /// set with the slot's mode instead.
    /// </summary>
    internal static class MacroAmcImporter {
        public static MacroSlot Import(string path) {
            // With no resolver, external resources that the file references are not fetched while
            // loading.
            XmlDocument document = new XmlDocument { XmlResolver = null };
            try {
                document.Load(path);
            } catch (XmlException ex) {
                throw new MacroValidationException("The file is not Oscar XML .amc: " + ex.Message);
            }
            // Only the first KeyDown/Syntax element in the document is read as the script.
            XmlNode script = document.SelectSingleNode("//KeyDown/Syntax");
            if (script == null) throw new MacroValidationException("The file has no KeyDown script.");
            // Every RepeatType anywhere in the file must be 0, so a file with any other value is
            // rejected as a whole.
            foreach (XmlNode repeat in document.SelectNodes("//RepeatType"))
                if (repeat.InnerText.Trim() != "0")
                    throw new MacroValidationException("RepeatType " + repeat.InnerText.Trim() + " is not supported; only 0 is.");
            // A missing KeyUp script is accepted; only a non-empty one is rejected.
            XmlNode release = document.SelectSingleNode("//KeyUp/Syntax");
            if (release != null && release.InnerText.Trim().Length != 0)
                throw new MacroValidationException("The KeyUp script must be empty.");
            List<MacroStep> steps = new List<MacroStep>();
            // Each line becomes one step; blank lines are skipped and tabs or carriage returns
            // count as spaces.
            foreach (string raw in script.InnerText.Split('\n')) {
                string[] words = raw.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                int milliseconds;
                // NumberStyles.None accepts digits only, so a signed or decimal delay fails here
                // and is then rejected as an unsupported command.
                if (words[0] == "Delay" && words.Length == 3 && words[2] == "ms"
                    && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out milliseconds)) {
                    steps.Add(new MacroStep { Action = "delay", Milliseconds = milliseconds });
                    continue;
                }
                // Accepted forms are "KeyDown Tab" or "KeyDown Tab 1"; a third word other than
                // "1", or any other command word, throws.
                if ((words[0] != "KeyDown" && words[0] != "KeyUp") || words.Length < 2 || words.Length > 3 || (words.Length == 3 && words[2] != "1"))
                    throw new MacroValidationException("Unsupported .amc command: " + raw.Trim());
                // Key names are matched ignoring case, so "tab" and "TAB" both give the Tab entry
                // with scan code 15.
                MacroKey key = null;
                foreach (MacroKey candidate in MacroKeys.All)
                    if (string.Equals(candidate.Name, words[1], StringComparison.OrdinalIgnoreCase)) key = candidate;
                if (key == null) throw new MacroValidationException("Unknown key in .amc file: " + words[1]);
                steps.Add(new MacroStep { Action = words[0] == "KeyDown" ? "keyDown" : "keyUp", Code = key.ScanCode });
            }
            // The slot is named after the file and enabled only when the script produced steps; it
            // has no trigger key and runs once.
            MacroSlot slot = new MacroSlot { Name = Path.GetFileNameWithoutExtension(path), Enabled = steps.Count > 0,
                TriggerKey = 0, Mode = "once", Steps = steps };
            // Placing the slot in a default profile reuses the full validator, so an unreleased
            // key or a pass over 24 hours is rejected at import.
            MacroProfile check = MacroProfile.CreateDefault();
            check.Slots[0] = slot;
            MacroValidator.Validate(check);
            return slot;
        }
    }
}
