/*
 * Checks MacroStore's save and load round trip and MacroValidator's rules. The rules cover slot
 * count, modes, trigger keys, step actions and codes, key pairing and delay limits. With puts the
 * steps under test into slot 1 of the default profile. Every other rule already holds there, so
 * each broken case fails on one rule only.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TorriTec.Launcher.Tests {
    public class MacroProfileTests {
        /// <summary>
        /// An unset code or delay stays zero, which is what steps that do not use them carry.
        /// </summary>
        private static MacroStep Step(string action, int code = 0, int milliseconds = 0) {
            return new MacroStep { Action = action, Code = code, Milliseconds = milliseconds };
        }

        private static MacroProfile With(params MacroStep[] steps) {
            MacroProfile profile = MacroProfile.CreateDefault();
            profile.Slots[1].Steps = new List<MacroStep>(steps);
            return profile;
        }

        [Fact]
        public void SavedProfileLoadsBack() {
            using (TempFolder folder = new TempFolder()) {
                string path = folder.File(MacroStore.FileName);
                // A missing file loads as the default profile with three slots.
                Assert.Equal(3, MacroStore.Load(path).Slots.Count);
                MacroProfile profile = With(Step("keyDown", 15), Step("delay", 0, 250), Step("keyUp", 15));
                // A Cyrillic name checks that non-ASCII text survives the save.
                profile.Slots[1].Name = "Цель";
                profile.Slots[1].Mode = "toggle";
                profile.Slots[1].TriggerKey = 0x70;
                profile.Slots[1].Enabled = true;
                MacroStore.Save(path, profile);
                MacroSlot slot = MacroStore.Load(path).Slots[1];
                Assert.Equal("Цель", slot.Name);
                Assert.Equal("toggle", slot.Mode);
                Assert.Equal(0x70, slot.TriggerKey);
                Assert.True(slot.Enabled);
                Assert.Equal(250, slot.Steps[1].Milliseconds);
                Assert.Equal(15, slot.Steps[2].Code);
                // A file with no slots is refused by Load itself.
                File.WriteAllText(path, "{\"version\":1,\"slots\":[]}");
                Assert.Throws<MacroValidationException>(() => MacroStore.Load(path));
            }
        }

        /// <summary>
        /// Each case breaks one rule: null, two slots, an unknown mode, trigger 0x5B, an unknown
        /// action, code 999, mouse code 6, a release with no press, a press ended by a different
        /// action, a press never released, or a negative delay.
        /// </summary>
        public static IEnumerable<object[]> BrokenProfiles() {
            MacroProfile two = MacroProfile.CreateDefault();
            two.Slots.RemoveAt(2);
            MacroProfile mode = MacroProfile.CreateDefault();
            mode.Slots[0].Mode = "repeat";
            MacroProfile trigger = MacroProfile.CreateDefault();
            trigger.Slots[0].TriggerKey = 0x5B;
            yield return new object[] { null };
            yield return new object[] { two };
            yield return new object[] { mode };
            yield return new object[] { trigger };
            yield return new object[] { With(Step("press", 15)) };
            yield return new object[] { With(Step("keyDown", 999), Step("keyUp", 999)) };
            yield return new object[] { With(Step("mouseDown", 6), Step("mouseUp", 6)) };
            yield return new object[] { With(Step("keyUp", 15)) };
            yield return new object[] { With(Step("keyDown", 15), Step("mouseUp", 15)) };
            yield return new object[] { With(Step("keyDown", 15)) };
            yield return new object[] { With(Step("delay", 0, -1)) };
        }

        [Theory]
        [MemberData(nameof(BrokenProfiles))]
        public void ValidatorRefusesEachBrokenRule(MacroProfile profile) {
            Assert.Throws<MacroValidationException>(() => MacroValidator.Validate(profile));
        }

        [Fact]
        public void DelaysAndThePassAreCappedAtADay() {
            // 86400000 ms is exactly 24 hours and is accepted as a single delay.
            MacroValidator.Validate(With(Step("mouseDown", 5), Step("delay", 0, 86400000), Step("mouseUp", 5)));
            // One ms more fails, both as a single delay and as the sum of two delays over the
            // whole pass.
            foreach (MacroProfile profile in new[] { With(Step("delay", 0, 86400001)), With(Step("delay", 0, 86400000), Step("delay", 0, 1)) }) {
                MacroValidationException error = Assert.Throws<MacroValidationException>(() => MacroValidator.Validate(profile));
                Assert.Contains("Each delay and the complete pass must fit within 24 hours.", error.Message);
            }
        }
    }
}
