using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using TorriTec.ClientRelease;
using TorriTec.StandIns;
using Xunit;

namespace TorriTec.Launcher.Tests {
    [Collection("Shared process state")]
    public class GameStartTests {
        /// <summary>A game folder with the stand-in game and a launcher.ini for the given update server and gateway.</summary>
        private static TempFolder GameFolder(string updateAddress, int gatewayPort) {
            TempFolder game = new TempFolder();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dorvedor.exe"), game.File("dorvedor.exe"));
            File.WriteAllText(game.File("launcher.ini"), "updatebaseurl=" + updateAddress + "\nallowinsecuretransport=1\ngameserverhost=127.0.0.1\ngameserverport=" + gatewayPort + "\n");
            return game;
        }

        /// <summary>
        /// The assertion fails the test if the server list file is missing or unreadable. Otherwise
        /// the helper returns the entry as host:port.
        /// </summary>
        private static string ServerList(TempFolder game) {
            string host;
            int port;
            Assert.True(ServerListFile.TryRead(game.Path, out host, out port));
            return host + ":" + port;
        }

        [Fact]
        public void GameStartsAgainstTheGatewayAndItsExitCodeIsPassedOn() {
            using (Gateway gateway = new Gateway(IPAddress.Loopback, 0, null)) {
                gateway.Start();
                using (TempFolder game = GameFolder("http://127.0.0.1:" + UpdateSite.FreePort() + "/", gateway.Port)) {
                    Assert.Equal(7, KarosLauncher.Run(new[] { "--mode3-device-slot", "--exit-code", "7", "--run-ms", "300" }, game.Path));
                    Assert.Equal("127.0.0.1:" + gateway.Port, ServerList(game));
                    string log = File.ReadAllText(game.File("dorvedor-stub.log"));
                    Assert.Contains("started with arguments: --mode3-device-slot --exit-code 7 --run-ms 300", log);
                    Assert.Contains("connected to 127.0.0.1:" + gateway.Port, log);
                }
            }
        }

        [Fact]
        public void RoutePreferenceWinsOverTheAutomaticChoice() {
            using (Gateway up = new Gateway(IPAddress.Loopback, 0, null)) {
                up.Start();
                string list = "{\"schema\":1,\"issued_at\":\"2026-01-01T00:00:00Z\",\"expires_at\":\"2030-01-01T00:00:00Z\",\"endpoints\":["
                    + "{\"id\":\"gone\",\"host\":\"127.0.0.1\",\"port\":" + UpdateSite.FreePort() + ",\"weight\":9},"
                    + "{\"id\":\"up\",\"host\":\"127.0.0.1\",\"port\":" + up.Port + ",\"weight\":1,\"tls_port\":443,\"tls_sni_domain\":\"gateway.test\"}]}";
                using (UpdateSite site = new UpdateSite(delegate(TempFolder served) { File.WriteAllText(served.File("endpoints.json"), list); }))
                using (TempFolder game = GameFolder(site.Server.Address, 1)) {
                    // TLS is wanted but a loopback endpoint is never relayed, so the game dials it directly.
                    Assert.Equal(0, KarosLauncher.Run(new[] { "--run-ms", "100" }, game.Path));
                    Assert.Equal("127.0.0.1:" + up.Port, ServerList(game));
                    RoutePreference.Save(game.Path, new RoutePreference { RouteId = "gone", UseTls = false });
                    Assert.Equal(0, KarosLauncher.Run(new[] { "--run-ms", "100" }, game.Path));
                    Assert.StartsWith("127.0.0.1:", ServerList(game));
                    Assert.NotEqual("127.0.0.1:" + up.Port, ServerList(game));
                }
            }
        }

        [Fact]
        public void MissingGameIsShownAndEndsWithOne() {
            using (TempFolder game = GameFolder("http://127.0.0.1:" + UpdateSite.FreePort() + "/", 7000))
            using (Timer timer = new Timer { Interval = 300 }) {
                File.Delete(game.File("dorvedor.exe"));
                int dismissed = 0;
                timer.Tick += delegate {
                    // The handler returns after the first form, so it never keeps iterating
                    // OpenForms after Close has changed it.
                    foreach (Form open in Application.OpenForms) {
                        open.Close();
                        dismissed++;
                        return;
                    }
                };
                timer.Start();
                Assert.Equal(1, KarosLauncher.Run(new string[0], game.Path));
                Assert.Equal(1, dismissed);
            }
        }
    }
}
