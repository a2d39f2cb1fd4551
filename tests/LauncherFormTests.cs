/*
 * Drives LauncherForm against a local UpdateSite whose served folder holds a data file, an
 * executable, news and an endpoint list. Each test builds a form with Window and calls RunCheck to
 * move it through the update check. It then uses TestClick at skin coordinates to work the play
 * button and the menus. The assertions read the form's state and status text, the server's request
 * log and the files the form writes into the game folder. The language choice is process-wide, so
 * the menu test restores English in a finally block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace TorriTec.Launcher.Tests {
    /// <summary>
    /// Shares a collection with the other window and text tests, so they never run in parallel
    /// against the static language state.
    /// </summary>
    [Collection("Shared process state")]
    public class LauncherFormTests {
        /// <summary>
        /// Fills the served folder before the server answers. news.json has two items, which is the
        /// NewsCount the first test expects.
        /// </summary>
        private static UpdateSite Site() {
            return new UpdateSite(delegate(TempFolder served) {
                File.WriteAllText(served.File("data.pak"), "level data");
                // Copies the file of UpdateServer's assembly under the launcher executable's name,
                // so the site serves a file with that name.
                File.Copy(typeof(TorriTec.StandIns.UpdateServer).Assembly.Location, served.File("LaunchDorvedor.exe"));
                File.WriteAllText(served.File("news.json"), "[{\"date\":\"12.12\",\"title\":\"Event\"},{\"date\":\"05.12\",\"title\":\"Patch\"}]");
                File.WriteAllText(served.File("endpoints.json"), EndpointListTests.Document);
            });
        }

        private static LauncherForm Window(UpdateSite site, LauncherConfig config) {
            // Points the website address at the same server, so news requests also go to the local
            // site. The config passed in is changed in place.
            config.WebsiteUrl = site.Server.Address;
            return new LauncherForm(config, site.Game.Path, Skin.Load());
        }

        /// <summary>
        /// Integer division rounds down, so a rectangle at (10, 20) sized 31 by 11 gives (25, 25).
        /// </summary>
        private static Point Centre(Rectangle area) {
            return new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
        }

        [Fact]
        public void CheckDownloadsChangedFilesAndReachesReady() {
            using (UpdateSite site = Site()) {
                using (LauncherForm form = Window(site, site.Config)) {
                    form.RunCheck();
                    Assert.Equal(LauncherState.Ready, form.State);
                    Assert.Equal(2, form.NewsCount);
                    Assert.Equal("level data", File.ReadAllText(site.Game.File("data.pak")));
                }
                // Clears the log so the next assertion sees only the requests made by the second
                // check.
                site.Server.Requests.Clear();
                using (LauncherForm again = Window(site, site.Config)) {
                    again.RunCheck();
                    Assert.Equal(LauncherState.Ready, again.State);
                    // The game folder already holds the data.pak downloaded by the first check, so
                    // the second check must not request it again.
                    Assert.DoesNotContain("data.pak", site.Server.Requests);
                }
            }
        }

        [Fact]
        public void PlayWaitsForReadyAndHitsOnlyTheCircle() {
            using (UpdateSite site = Site())
            using (LauncherForm form = Window(site, site.Config)) {
                // Before RunCheck the form is still Starting, and a click on the button centre
                // must not change that.
                form.TestClick(SkinLayout.RoundButtonCentre);
                Assert.Equal(LauncherState.Starting, form.State);
                form.RunCheck();
                // Two pixels inside the top-left corner of the button's bounding rectangle lie
                // inside the square but outside the circle, so the state stays Ready.
                form.TestClick(new Point(SkinLayout.RoundButton.X + 2, SkinLayout.RoundButton.Y + 2));
                Assert.Equal(LauncherState.Ready, form.State);
                // One pixel short of the radius, to the right of the centre, is still inside the
                // circle and starts the launch.
                form.TestClick(new Point(SkinLayout.RoundButtonCentre.X + SkinLayout.RoundButtonRadius - 1, SkinLayout.RoundButtonCentre.Y));
                Assert.Equal(LauncherState.Launching, form.State);
            }
        }

        [Fact]
        public void FailsOnABadManifestOrNoServer() {
            using (UpdateSite site = new UpdateSite(delegate(TempFolder served) {
                Directory.CreateDirectory(served.File("bad"));
                // The only manifest entry has a path that climbs out of the game folder, which
                // RunCheck reports as malformed.
                File.WriteAllText(Path.Combine(served.Path, "bad", "manifest.json"), "{\"files\":[{\"path\":\"../x\",\"size\":1,\"sha256\":\"00\"}]}");
            })) {
                LauncherConfig config = site.Config;
                // Only this form reads its manifest from the bad subfolder.
                config.UpdateBaseUrl = site.Server.Address + "bad/";
                using (LauncherForm form = Window(site, config)) {
                    form.RunCheck();
                    Assert.Equal(LauncherState.Failed, form.State);
                    Assert.Equal("The update manifest is malformed.", form.StatusText);
                }
                // With the server gone, the check fails on the connection instead, and the play
                // button does nothing while the form is Failed.
                site.Server.Dispose();
                using (LauncherForm form = Window(site, site.Config)) {
                    form.RunCheck();
                    Assert.Equal(LauncherState.Failed, form.State);
                    Assert.StartsWith("Cannot reach the update server", form.StatusText);
                    form.TestClick(SkinLayout.RoundButtonCentre);
                    Assert.Equal(LauncherState.Failed, form.State);
                }
            }
        }

        [Fact]
        public void MenusSaveLanguageAndRoute() {
            using (UpdateSite site = Site())
            using (LauncherForm form = Window(site, site.Config)) {
                try {
                    form.RunCheck();
                    form.TestClick(Centre(SkinLayout.LanguageButton));
                    // Row 2 of LanguageMenuRowBounds(8, 2) saves de, written with a CRLF ending.
                    form.TestClick(Centre(SkinLayout.LanguageMenuRowBounds(8, 2)));
                    Assert.Equal("language=de\r\n", File.ReadAllText(site.Game.File("language.ini")));
                    // The first click opens the menu and the second closes it, so the next row
                    // click hits nothing and the language stays as it was.
                    form.TestClick(Centre(SkinLayout.LanguageButton));
                    form.TestClick(Centre(SkinLayout.LanguageButton));
                    form.TestClick(Centre(SkinLayout.LanguageMenuRowBounds(8, 0)));
                    Assert.False(LauncherText.Russian);
                    form.TestClick(Centre(SkinLayout.LanguageButton));
                    form.TestClick(Centre(SkinLayout.LanguageMenuRowBounds(8, 0)));
                    Assert.True(LauncherText.Russian);
                    // Switching the language also rewrites the status text already on screen.
                    Assert.Equal("Игра готова к запуску.", form.StatusText);
                    form.TestClick(Centre(SkinLayout.RouteButton));
                    // Picks route row 1. After the two footer clicks that follow, the saved
                    // preference holds eu-1 with tls=0, written with LF endings.
                    form.TestClick(Centre(SkinLayout.RouteMenuRowBounds(3, true, 1)));
                    form.TestClick(Centre(SkinLayout.RouteButton));
                    form.TestClick(Centre(SkinLayout.RouteMenuFooterBounds(3, true)));
                    form.TestClick(Centre(SkinLayout.RouteButton));
                    form.TestClick(Centre(SkinLayout.RouteMenuFooterBounds(3, true)));
                    Assert.Equal("route=eu-1\ntls=0\n", File.ReadAllText(Path.Combine(site.Game.Path, ".dorvedor-update", "route-preference.ini")));
                } finally {
                    // LauncherText is shared by the whole process, so English is restored even
                    // when an assertion fails.
                    LauncherText.Select("en");
                }
            }
        }

        [Fact]
        public void MacrosButtonOpensTheEditor() {
            using (UpdateSite site = Site())
            using (LauncherForm form = Window(site, site.Config))
            using (Timer timer = new Timer { Interval = 300 }) {
                // The WinForms timer fires only while a message loop runs, and OpenMacroEditor
                // provides one while the editor is open.
                string seen = null;
                // Records the caption of the first open MacroEditorForm and closes it, which lets
                // OpenMacroEditor return.
                timer.Tick += delegate {
                    foreach (Form open in Application.OpenForms) {
                        if (open is MacroEditorForm) {
                            seen = open.Text;
                            open.Close();
                            return;
                        }
                    }
                };
                timer.Start();
                form.OpenMacroEditor();
                // The caption must be the English title from MacroText.
                Assert.Equal(new MacroText("en")["title"], seen);
            }
        }
    }
}
