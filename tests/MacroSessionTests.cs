/*
 * Plays the game's half of the shared macro block, so MacroSession can be tested on its own.
 * GameSide saves a profile and prepares the block file with a header, flags and an idle menu
 * snapshot. It then builds the session with its control panel. Run ticks the session in steps of
 * 20. Whenever the published command counter differs from the acknowledged one, Run records which
 * of the 256 key bytes are set and then acknowledges the command. The tests drive slots from the
 * panel and from menu snapshots, raise the text-input flag and push a saved profile. They check
 * the key sequence, the block's status fields and the panel's private controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace TorriTec.Launcher.Tests {
    /// <summary>A game folder with macros.json and a block file that the test answers as the game would.</summary>
    internal sealed class GameSide : IDisposable {
        /// <summary>
        /// Static and increasing, so each GameSide gives its session a process id that no earlier
        /// instance in this run used.
        /// </summary>
        private static uint nextProcessId = 40000;
        public readonly TempFolder Folder = new TempFolder();
        public readonly MacroBlock Block;
        public readonly MacroControlPanel Panel = new MacroControlPanel();
        public readonly MacroSession Session;
        private uint menuSequence;
        private long clock;

        public GameSide(MacroProfile profile) {
            MacroStore.Save(Folder.File(MacroStore.FileName), profile);
            Directory.CreateDirectory(Folder.File(FirstRun.StateDirectoryName));
            string path = MacroBlock.PathFor(Folder.Path, 1);
            // The block file is created zero-filled at its full size before MacroBlock opens it.
            File.WriteAllBytes(path, new byte[MacroBlock.Size]);
            Block = new MacroBlock(path, () => true);
            // Sets bits 1 and 2 of the flag word at offset 320. The text-input test adds bit 4
            // later.
            Put(320, 1 | 2);
            Put(0, 0x424B4D4E);
            // Publishes a snapshot with no presses, releases, stops or auto request before the
            // session exists.
            Menu(new uint[3], new uint[3], 0, 0);
            // Built only after the block holds its header, flags and menu.
            Session = new MacroSession(Folder.Path, Block, nextProcessId++, () => false, Panel);
        }

        /// <summary>
        /// Values are written in the machine's byte order through BitConverter, which is also how
        /// Get reads them back.
        /// </summary>
        public void Put(int offset, uint value) { Block.Write(offset, BitConverter.GetBytes(value)); }
        public uint Get(int offset) { return BitConverter.ToUInt32(Block.Read(offset, 4), 0); }
        /// <summary>
        /// Reads a fixed-size ASCII field and drops the zero padding at its end.
        /// </summary>
        public string Text(int offset, int size) { return Encoding.ASCII.GetString(Block.Read(offset, size)).TrimEnd('\0'); }

        /// <summary>The game's menu snapshot, layout 3: presses, releases, stops, auto.</summary>
        public void Menu(uint[] presses, uint[] releases, uint stops, uint auto) {
            // The sequence grows by two on each call, giving 2, 4, 6 and so on, so every snapshot
            // carries a new number.
            uint[] fields = { 0x46554D4E, 3, 64, menuSequence += 2, 2 | 4, presses[0], presses[1], presses[2], releases[0], releases[1], releases[2], stops, 0, auto, 0, 0 };
            // Sixteen four-byte fields fill offsets 832 to 892.
            for (int i = 0; i < fields.Length; i++) Put(832 + 4 * i, fields[i]);
        }

        /// <summary>Ticks the session and applies each published command the way the game does; returns the pressed keys seen.</summary>
        public List<string> Run(int ticks) {
            List<string> seen = new List<string>();
            for (int i = 0; i < ticks; i++) {
                // Each tick moves the clock 20 forward, so 12 ticks cover 240.
                Session.Tick(clock += 20);
                // A difference between offset 8 and the value last copied to 324 means the session
                // has published a command not yet applied.
                if (Get(8) != Get(324)) {
                    byte[] keys = Block.Read(16, 256);
                    string down = "";
                    // Lists the indices of non-zero key bytes, so "16" means only key 16 is down
                    // and an empty string means every key is up.
                    for (int key = 0; key < 256; key++) if (keys[key] != 0) down += key + " ";
                    seen.Add(down.Trim());
                    // Copying the counter acknowledges the command, so it is not recorded twice.
                    Put(324, Get(8));
                }
            }
            return seen;
        }

        public T PanelField<T>(string name) {
            // Reads a private panel field by name through reflection, so renaming status, launch
            // or names breaks these tests.
            return (T)typeof(MacroControlPanel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Panel);
        }

        public void Dispose() {
            // The session is disposed first, while the panel and the folder that holds the block
            // file still exist.
            Session.Dispose();
            Panel.Dispose();
            Folder.Dispose();
        }
    }

    [Collection("Shared process state")]
    public class MacroSessionTests {
        /// <summary>
        /// Slot 0 is a toggle that taps keys 16 and 17 in turn. Slot 1 holds key 30 down for a 40
        /// ms delay before releasing it.
        /// </summary>
        private static MacroProfile Profile() {
            MacroProfile profile = MacroProfile.CreateDefault();
            profile.Slots[0] = new MacroSlot { Name = "Loop", Enabled = true, Mode = "toggle", Steps = new List<MacroStep> {
                new MacroStep { Action = "keyDown", Code = 16 }, new MacroStep { Action = "keyUp", Code = 16 }, new MacroStep { Action = "keyDown", Code = 17 }, new MacroStep { Action = "keyUp", Code = 17 } } };
            profile.Slots[1] = new MacroSlot { Name = "Hold", Enabled = true, Mode = "hold", Steps = new List<MacroStep> {
                new MacroStep { Action = "keyDown", Code = 30 }, new MacroStep { Action = "delay", Milliseconds = 40 }, new MacroStep { Action = "keyUp", Code = 30 } } };
            return profile;
        }

        [Fact]
        public void PanelStartRepeatsTheToggleSlotUntilStopReleasesEveryKey() {
            using (GameSide game = new GameSide(Profile())) {
                game.Panel.TestClick(0);
                List<string> keys = game.Run(12);
                // Each tap shows as the key down and then an empty set. After 17 the loop starts
                // again at 16.
                Assert.Equal(new[] { "16", "", "17", "", "16", "" }, keys.GetRange(0, 6));
                // The panel texts are in Russian here.
                Assert.Equal("Выполняется: Loop", game.PanelField<Label>("status").Text);
                Assert.Equal("Стоп", game.PanelField<Button[]>("launch")[0].Text);
                // A second click on the same button stops the slot.
                game.Panel.TestClick(0);
                game.Run(3);
                // After the stop, every key byte must be clear.
                Assert.Equal(new byte[256], game.Block.Read(16, 256));
            }
        }

        [Fact]
        public void MenuPressAndReleaseRunTheHoldSlot() {
            using (GameSide game = new GameSide(Profile())) {
                // Lets the session tick against the idle snapshot before the menu changes.
                game.Run(2);
                // Raising slot 1's press counter to 1 starts the hold slot.
                game.Menu(new uint[] { 0, 1, 0 }, new uint[3], 0, 0);
                Assert.Equal(new[] { "30", "" }, game.Run(6).GetRange(0, 2));
                // The counters are cumulative, so presses stay at 1 and only the release count
                // rises to end the hold.
                game.Menu(new uint[] { 0, 1, 0 }, new uint[] { 0, 1, 0 }, 0, 0);
                game.Run(4);
                Assert.Equal("Старт", game.PanelField<Button[]>("launch")[1].Text);
                // Setting auto to 1 runs a sequence that presses key 15 and then key 41.
                game.Menu(new uint[] { 0, 1, 0 }, new uint[] { 0, 1, 0 }, 0, 1);
                Assert.Equal(new[] { "15", "", "41", "" }, game.Run(12).GetRange(0, 4));
            }
        }

        [Fact]
        public void TextInputStopNamesTheReasonInTheGame() {
            using (GameSide game = new GameSide(Profile())) {
                game.Panel.TestClick(0);
                game.Run(3);
                // Adding bit 4 to the flag word at 320 stops the running slot.
                game.Put(320, 1 | 2 | 4);
                game.Run(2);
                // The session writes 1 at 576 + 228 and the reason text at 576 + 232, where the
                // game reads them.
                Assert.Equal(1u, game.Get(576 + 228));
                Assert.Equal("Auto stopped: text", game.Text(576 + 232, 24));
                Assert.Equal(new byte[256], game.Block.Read(16, 256));
            }
        }

        [Fact]
        public void SavedProfileReachesPlaybackMenuAndPanel() {
            using (GameSide game = new GameSide(Profile())) {
                MacroProfile saved = Profile();
                saved.Slots[0].Name = "Renamed";
                saved.Slots[0].Steps.RemoveRange(2, 2);
                // Passes the changed profile straight to the session without writing macros.json.
                game.Session.ProfileSaved(saved);
                game.Run(1);
                // One tick is enough for the new name to reach the block at 576 + 32 and the panel
                // label.
                Assert.Equal("Renamed", game.Text(576 + 32, 48));
                Assert.Equal("1. Renamed", game.PanelField<Label[]>("names")[0].Text);
                game.Panel.TestClick(0);
                // Only the key 16 steps remain, so the loop now repeats 16 alone.
                Assert.Equal(new[] { "16", "", "16", "" }, game.Run(8).GetRange(0, 4));
            }
        }
    }
}
