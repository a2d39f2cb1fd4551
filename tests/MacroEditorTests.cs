/*
 * Tests MacroEditorForm's editing, saving, importing and presets through its test hooks. It also
 * checks what the AMC importer refuses and the preview program's exit codes. Each test works in
 * its own TempFolder, so macros.json and the imported files stay inside it. The Amc constant is a
 * small file the importer accepts.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace TorriTec.Launcher.Tests {
    /// <summary>
    /// Runs one at a time with the other tests that show forms in this process.
    /// </summary>
    [Collection("Shared process state")]
    public class MacroEditorTests {
        /// <summary>
        /// Has one key-down section that presses and releases Q around a 120 ms delay, an empty
        /// key-up section and RepeatType 0. The import test expects the delay as step 1.
        /// </summary>
        internal const string Amc = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Root><DefaultMacro><KeyDown><Syntax>\n"
            + "KeyDown Q 1\nDelay 120 ms\nKeyUp Q 1\n</Syntax></KeyDown><KeyUp><Syntax></Syntax></KeyUp>"
            + "<GUIOption><RepeatType>0</RepeatType></GUIOption></DefaultMacro></Root>";

        /// <summary>
        /// Searches depth first and clicks the first direct child of each visited container that is
        /// a button with exactly this caption.
        /// </summary>
        private static void Click(Control parent, string text) {
            foreach (Control control in parent.Controls) {
                if (control is Button && control.Text == text) {
                    ((Button)control).PerformClick();
                    return;
                }
                Click(control, text);
            }
        }

        [Fact]
        public void EditedSlotsSaveToMacrosJson() {
            using (TempFolder folder = new TempFolder())
            using (MacroEditorForm editor = new MacroEditorForm(folder.File("macros.json"))) {
                // Shown so the controls exist before the test hooks and Click work on them.
                editor.Show();
                editor.TestSetName("Buff");
                editor.TestAddPress(15);
                editor.TestAddPress(2);
                editor.TestSelectRow(1);
                editor.MoveSelected(-1);
                editor.TestSelectRow(4);
                // Deletes the step at row 4 through the editor's own Delete button.
                Click(editor, "Delete");
                // Moving to another slot before saving checks that the edits to slot 0 are kept.
                editor.TestSelectSlot(1);
                Assert.Equal(1, editor.TestSelectedSlot);
                editor.SaveProfile();
                MacroProfile saved = MacroStore.Load(folder.File("macros.json"));
                Assert.Equal("Buff", saved.Slots[0].Name);
                Assert.True(saved.Slots[0].Enabled);
                Assert.False(saved.Slots[1].Enabled);
                string order = "";
                foreach (MacroStep step in saved.Slots[0].Steps) order += step.Action + step.Code + " ";
                // The saved order reflects the move and the delete, with a zero delay at the
                // front.
                Assert.Equal("delay0 keyDown15 keyUp15 keyDown2 keyUp2 ", order);
            }
        }

        [Fact]
        public void ImportAndPresetReplaceTheSelectedSlot() {
            using (TempFolder folder = new TempFolder())
            using (MacroEditorForm editor = new MacroEditorForm(folder.File("macros.json"))) {
                File.WriteAllText(folder.File("buff.amc"), Amc);
                editor.TestSelectSlot(2);
                editor.ImportSlot(folder.File("buff.amc"));
                // The slot takes its name from the file name, and the 120 ms delay lands at step
                // 1.
                Assert.Equal("buff", editor.Profile.Slots[2].Name);
                Assert.Equal(120, editor.Profile.Slots[2].Steps[1].Milliseconds);
                File.WriteAllText(folder.File("loop.amc"), Amc.Replace("<RepeatType>0", "<RepeatType>1"));
                // With RepeatType 1 the import fails, and the slot keeps the earlier import.
                Assert.Throws<MacroValidationException>(() => editor.ImportSlot(folder.File("loop.amc")));
                Assert.Equal("buff", editor.Profile.Slots[2].Name);
                // The preset replaces the selected slot with a toggle macro. It starts with code
                // 15, has code 41 at step 3 and ends on a 5000 ms delay.
                editor.ApplyTargetAttackPreset();
                MacroSlot preset = editor.Profile.Slots[2];
                Assert.Equal("toggle", preset.Mode);
                Assert.Equal(15, preset.Steps[0].Code);
                Assert.Equal(41, preset.Steps[3].Code);
                Assert.Equal(5000, preset.Steps[preset.Steps.Count - 1].Milliseconds);
                // Drops the unsaved edits before the editor is disposed.
                editor.TestDiscardChanges();
            }
        }

        /// <summary>
        /// Each file breaks one rule: a MoveTo command, a non-empty key-up section, a NumLock key,
        /// a key left down, a Loop element, or text that is not XML.
        /// </summary>
        [Theory]
        [InlineData("<Root><KeyDown><Syntax>MoveTo 10 10</Syntax></KeyDown></Root>")]
        [InlineData("<Root><KeyDown><Syntax>KeyDown Q 1\nKeyUp Q 1</Syntax></KeyDown><KeyUp><Syntax>KeyDown W 1</Syntax></KeyUp></Root>")]
        [InlineData("<Root><KeyDown><Syntax>KeyDown NumLock 1\nKeyUp NumLock 1</Syntax></KeyDown></Root>")]
        [InlineData("<Root><KeyDown><Syntax>KeyDown Q 1</Syntax></KeyDown></Root>")]
        [InlineData("<Root><Loop/></Root>")]
        [InlineData("not xml")]
        public void ImporterRefusesWhatItCannotPlay(string content) {
            using (TempFolder folder = new TempFolder()) {
                File.WriteAllText(folder.File("bad.amc"), content);
                Assert.Throws<MacroValidationException>(() => MacroAmcImporter.Import(folder.File("bad.amc")));
            }
        }

        [Fact]
        public void PreviewWritesThePngOrExitsWithOne() {
            using (TempFolder folder = new TempFolder()) {
                // macros.json is never written, so the preview renders from a missing profile and
                // must still succeed with an image 900 pixels wide.
                Assert.Equal(0, MacroPreviewProgram.Run(new[] { folder.File("macros.json"), folder.File("out.png"), "de" }));
                using (System.Drawing.Image image = System.Drawing.Image.FromFile(folder.File("out.png")))
                    Assert.Equal(900, image.Width);
                // Too few arguments and an unreadable profile both end in exit code 1.
                Assert.Equal(1, MacroPreviewProgram.Run(new[] { folder.File("macros.json") }));
                File.WriteAllText(folder.File("broken.json"), "{");
                Assert.Equal(1, MacroPreviewProgram.Run(new[] { folder.File("broken.json"), folder.File("x.png") }));
            }
        }
    }
}
