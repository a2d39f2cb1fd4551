/*
 * Covers startup and the handling of the launcher folder. StartupTests calls the non-public
 * Program.Main through reflection, with files placed in the test's own base directory, which Main
 * reads. It checks the exit code and the diagnostic log Main leaves there. LauncherFolderTests
 * works on temporary folders and checks address encoding in launcher.ini and removal of a pinned
 * gateway. It also checks the language and route preference files, the server list, and shortcut
 * creation with an injected writer.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using TorriTec.Diagnostics;
using Xunit;

namespace TorriTec.Launcher.Tests {
    /// <summary>Program.Main reads the test folder itself; tests that share the process's windows or texts run one at a time.</summary>
    [Collection("Shared process state")]
    public class StartupTests {
        /// <summary>
        /// Looks up Program in the launcher assembly by its full name. Main returns an int, and the
        /// tests expect 1 when startup is refused.
        /// </summary>
        private static int Main(params string[] args) {
            MethodInfo main = typeof(LauncherConfig).Assembly.GetType("TorriTec.Launcher.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Main reads its folder from here, so markers and the log live in the test output
        /// directory.
        /// </summary>
        private static string OwnRoot { get { return Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory); } }

        [Fact]
        public void CanaryMarkerMustBeExact() {
            using (TempFolder folder = new TempFolder()) {
                // The exact name and contents are accepted in any folder passed to IsPresent.
                File.WriteAllText(folder.File(PrivateAdminCanary.MarkerName), PrivateAdminCanary.MarkerContents);
                Assert.True(PrivateAdminCanary.IsPresent(folder.Path));
            }
            string log = Path.Combine(OwnRoot, LauncherDiagnosticSession.FileName);
            // Each near miss changes one thing: the name in lower case, or a CRLF ending in place
            // of the trailing LF.
            string[][] nearMisses = {
                new[] { PrivateAdminCanary.MarkerName.ToLowerInvariant(), PrivateAdminCanary.MarkerContents },
                new[] { PrivateAdminCanary.MarkerName, PrivateAdminCanary.MarkerContents.TrimEnd('\n') + "\r\n" } };
            foreach (string[] marker in nearMisses) {
                string path = Path.Combine(OwnRoot, marker[0]);
                File.WriteAllText(path, marker[1]);
                try {
                    // The old log is removed, so the assertion reads only what this run of Main
                    // wrote.
                    File.Delete(log);
                    Assert.Equal(1, Main());
                    Assert.Contains("outcome failure: private canary marker is invalid", File.ReadAllText(log));
                } finally {
                    // Removes the marker even after a failed assertion, so later runs of Main in
                    // this directory do not see it.
                    File.Delete(path);
                }
            }
        }

        [Fact]
        public void DeviceSlotFlagAloneIsRefusedWithoutDiagnostics() {
            string log = Path.Combine(OwnRoot, LauncherDiagnosticSession.FileName);
            File.Delete(log);
            // The device-slot flag on its own ends with code 1 before any diagnostic log is
            // started.
            Assert.Equal(1, Main("--mode3-device-slot"));
            Assert.False(File.Exists(log));
        }
    }

    /// <summary>
    /// Each test works in its own TempFolder. The pinned-gateway test also changes static state,
    /// and it puts that state back when it finishes.
    /// </summary>
    public class LauncherFolderTests {
        [Fact]
        public void PlainAddressesAreEncodedAndLoopbackStaysPlain() {
            using (TempFolder folder = new TempFolder()) {
                // The first line ends in CRLF and the rest in LF, and gameserverhost appears
                // twice.
                File.WriteAllText(folder.File("launcher.ini"),
                    "updatebaseurl=https://updates.test.invalid/\r\nwebsiteurl=http://localhost:8080/\ngameserverhost=127.0.0.1\ngameserverhost=gateway.test.invalid\n");
                Assert.True(LauncherConfig.EncodeLegacyAddresses(folder.Path));
                string[] lines = File.ReadAllText(folder.File("launcher.ini")).Split('\n');
                Assert.StartsWith("updatebaseurl=~", lines[0]);
                // The first line keeps its CR, so line endings survive the rewrite.
                Assert.EndsWith("\r", lines[0]);
                Assert.Equal("websiteurl=http://localhost:8080/", lines[1]);
                Assert.Equal("gameserverhost=127.0.0.1", lines[2]);
                Assert.StartsWith("gameserverhost=~", lines[3]);
                // Load decodes the ~ values, and of the two gameserverhost lines the later one is
                // used.
                LauncherConfig config = LauncherConfig.Load(folder.Path);
                Assert.Equal("https://updates.test.invalid/", config.UpdateBaseUrl);
                Assert.Equal("gateway.test.invalid", config.GameServerHost);
                // A second pass finds nothing left to encode.
                Assert.False(LauncherConfig.EncodeLegacyAddresses(folder.Path));
            }
        }

        [Fact]
        public void PinnedGatewayLineIsForgottenWithItsPort() {
            // Swaps the first pinned hash for the lower-case hex SHA-256 of a test host, so that
            // host counts as the pinned gateway here.
            string[] pinned = (string[])typeof(LauncherConfig).GetField("PinnedProductionGatewaySha256",
                BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string saved = pinned[0];
            using (SHA256 sha = SHA256.Create())
                pinned[0] = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("pinned.test.invalid"))).Replace("-", "").ToLowerInvariant();
            try {
                using (TempFolder folder = new TempFolder()) {
                    File.WriteAllText(folder.File("launcher.ini"), "gameserverport=7000\ngameserverhost=" +
                        LauncherConfig.EncodeAddress("pinned.test.invalid") + "\nservername=own\n");
                    // Removes both the gateway host line and the port line, leaving only
                    // servername.
                    Assert.True(LauncherConfig.ForgetProductionGateway(folder.Path));
                    Assert.Equal("servername=own\n", File.ReadAllText(folder.File("launcher.ini")));
                    // Without the port line, the default port comes back.
                    Assert.Equal(new LauncherConfig().GameServerPort, LauncherConfig.Load(folder.Path).GameServerPort);
                    Assert.False(LauncherConfig.ForgetProductionGateway(folder.Path));
                }
            } finally {
                // The array is static and shared by the process, so the original hash is restored
                // even when an assertion fails.
                pinned[0] = saved;
            }
        }

        [Fact]
        public void LanguagePreferenceAndInstallerPrecedence() {
            using (TempFolder folder = new TempFolder()) {
                // Of the two --language values, fr, the later one, is the code returned.
                Assert.Equal("fr", GameLanguage.InstallerCode(new[] { "--language", "xx", "--language", "fr" }, folder.Path));
                GameLanguage.SaveCode(folder.Path, "de");
                Assert.Equal("language=de\r\n", File.ReadAllText(folder.File("language.ini")));
                Assert.Equal("de", GameLanguage.LoadCode(folder.Path));
                // With no argument the saved language is used, but an explicit argument still wins
                // over it.
                Assert.Equal("de", GameLanguage.InstallerCode(new string[0], folder.Path));
                Assert.Equal("pl", GameLanguage.InstallerCode(new[] { "--language", "pl" }, folder.Path));
                // Upper-case codes are refused rather than saved.
                Assert.Throws<ArgumentException>(() => GameLanguage.SaveCode(folder.Path, "EN"));
                // An unusable file gives the default, not the UI culture.
                File.WriteAllText(folder.File("language.ini"), "language=de\r\n\r\n");
                Assert.Equal(GameLanguage.DefaultCode, GameLanguage.InstallerCode(null, folder.Path));
            }
        }

        [Fact]
        public void RoutePreferenceRoundTrips() {
            using (TempFolder folder = new TempFolder()) {
                Assert.True(RoutePreference.Save(folder.Path, new RoutePreference { RouteId = "eu-1", UseTls = false }));
                RoutePreference loaded = RoutePreference.Load(folder.Path);
                Assert.Equal("eu-1", loaded.RouteId);
                Assert.False(loaded.UseTls);
                // An invalid id is written as auto.
                Assert.True(RoutePreference.Save(folder.Path, new RoutePreference { RouteId = "-bad" }));
                Assert.True(RoutePreference.Load(folder.Path).IsAuto);
            }
        }

        [Fact]
        public void ServerListRoundTripsAndSkipsIdenticalWrites() {
            using (TempFolder folder = new TempFolder()) {
                GameEndpoint endpoint = new GameEndpoint { Id = "a", Host = "127.0.0.1", Port = 7000 };
                // The first write returns true, and an identical second write returns false.
                Assert.True(ServerListFile.Write(folder.Path, endpoint));
                Assert.False(ServerListFile.Write(folder.Path, endpoint));
                string host;
                int port;
                Assert.True(ServerListFile.TryRead(folder.Path, out host, out port));
                Assert.Equal("127.0.0.1", host);
                Assert.Equal(7000, port);
                // An endpoint with no Id and the host host.test is refused with LauncherException.
                Assert.Throws<LauncherException>(() => ServerListFile.Write(folder.Path, new GameEndpoint { Host = "host.test", Port = 1 }));
            }
        }

        [Fact]
        public void ShortcutsReportEachFailedPlace() {
            using (TempFolder folder = new TempFolder()) {
                string written = null;
                // The delegate replaces real link creation. It throws only for the desktop link
                // and records the other link with its working directory.
                ShortcutResult result = Shortcuts.CreateForPaths(folder.File("LaunchDorvedor.exe"),
                    Path.Combine(folder.Path, "menu", "TorriTec.lnk"), folder.File("desk.lnk"),
                    delegate(string link, string target, string workingDirectory) {
                        if (link.EndsWith("desk.lnk", StringComparison.Ordinal)) throw new IOException("no desktop");
                        written = link + "|" + workingDirectory;
                    });
                // One shortcut is made, its working directory is the executable's folder, and the
                // failure message names only the Desktop.
                Assert.Equal(1, result.Created);
                Assert.Equal(Path.Combine(folder.Path, "menu", "TorriTec.lnk") + "|" + folder.Path, written);
                Assert.Equal("The Desktop shortcut could not be created.", result.FailureMessage);
            }
        }
    }
}
