/*
 * Exercises UpdateClient against a local UpdateServer that serves files written into one temporary
 * folder, installing into a second one. UpdateSite owns both folders and the server, and builds a
 * new config and client on every property read, so tests take the client once into a local. The
 * tests cover a full install with progress, resuming a .partial file by range or by whole-file
 * fallback, hash mismatch retries, cancellation, the URL scheme check, the order of endpoint
 * sources, and endpoint choice by TCP reachability.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TorriTec.StandIns;
using Xunit;

namespace TorriTec.Launcher.Tests {
    /// <summary>An update stand-in serving its own folder, and a game folder to install into.</summary>
    internal sealed class UpdateSite : IDisposable {
        public readonly TempFolder Served = new TempFolder();
        public readonly TempFolder Game = new TempFolder();
        public UpdateServer Server;

        /// <summary>
        /// fill runs before the server is created and started, so the served folder is complete
        /// from the first request.
        /// </summary>
        public UpdateSite(Action<TempFolder> fill) {
            fill(Served);
            Server = new UpdateServer(Served.Path, FreePort(), false);
            Server.Start();
        }

        /// <summary>
        /// Binds port 0 so the OS picks an unused loopback port, then releases it; the chooser test
        /// uses such a port as one nothing listens on.
        /// </summary>
        public static int FreePort() {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public LauncherConfig Config {
            get { return new LauncherConfig { UpdateBaseUrl = Server.Address, AllowInsecureTransport = true, GameServerHost = "127.0.0.1", GameServerPort = 7000 }; }
        }

        public UpdateClient Client { get { return new UpdateClient(Config, Game.Path); } }

        public void Dispose() {
            // The server is stopped before its served folder is deleted.
            Server.Dispose();
            Served.Dispose();
            Game.Dispose();
        }
    }

    public class UpdateTests {
        /// <summary>
        /// 300,000 bytes whose first 200,000 are 'x', so a short all-'x' partial is a true prefix
        /// while an all-zero file of the same length is not.
        /// </summary>
        private static readonly byte[] Big = Encoding.ASCII.GetBytes(new string('x', 200000) + new string('y', 100000));

        private static UpdateSite Site() {
            return new UpdateSite(delegate(TempFolder served) {
                File.WriteAllBytes(served.File("LaunchDorvedor.exe"), Big);
                Directory.CreateDirectory(served.File("data"));
                // "rows" is 4 bytes, which is why the finished total is Big.Length + 4.
                File.WriteAllText(served.File("data/table.txt"), "rows");
            });
        }

        [Fact]
        public void InstallDownloadsEveryFileWithProgress() {
            using (UpdateSite site = Site()) {
                UpdateClient client = site.Client;
                BootstrapManifest manifest = client.FetchBootstrapManifest(CancellationToken.None);
                Assert.Equal(2, manifest.Files.Count);
                List<UpdateProgress> reports = new List<UpdateProgress>();
                // reports.Add collects every progress report in order.
                client.InstallBootstrap(manifest, reports.Add, CancellationToken.None);
                Assert.Equal(Big, File.ReadAllBytes(site.Game.File("LaunchDorvedor.exe")));
                Assert.Equal("rows", File.ReadAllText(Path.Combine(site.Game.Path, "data", "table.txt")));
                UpdateProgress last = reports[reports.Count - 1];
                Assert.Equal(Big.Length + 4, last.TotalDone);
                Assert.Equal(last.TotalSize, last.TotalDone);
                // When done equals size, the localized fraction is exactly 1.0.
                Assert.Equal(1.0, UpdateProgressText.LocalizedProgress(last).TotalFraction);
                Assert.Empty(client.Changed(manifest));
                // "ROWS" has the same length as "rows", so Changed must compare content, not only
                // size.
                File.WriteAllText(Path.Combine(site.Game.Path, "data", "table.txt"), "ROWS");
                // Manifest paths use forward slashes even for files in subfolders.
                Assert.Equal("data/table.txt", Assert.Single(client.Changed(manifest)).Path);
            }
        }

        [Fact]
        public void PartialFileResumesWithARangeOrFallsBackToOneStream() {
            using (UpdateSite site = Site()) {
                UpdateClient client = site.Client;
                ManifestFile exe = client.FetchBootstrapManifest(CancellationToken.None).Files.Find(f => f.Path == "LaunchDorvedor.exe");
                string partial = site.Game.File("LaunchDorvedor.exe.partial");
                // First pass the server honours the Range header, second pass it ignores it and
                // sends the whole file.
                foreach (bool ignore in new[] { false, true }) {
                    site.Server.IgnoreRange = ignore;
                    // 1000 'x' bytes match the start of Big, so resuming from there yields the
                    // correct file.
                    File.WriteAllBytes(partial, Encoding.ASCII.GetBytes(new string('x', 1000)));
                    Assert.Equal(ignore ? RangeResult.FallbackSingleStream : RangeResult.Succeeded, client.DownloadFile(exe, delegate { }, CancellationToken.None));
                    // DownloadFile leaves the finished bytes in the .partial file in both cases.
                    Assert.Equal(Big, File.ReadAllBytes(partial));
                    // Both passes ask from offset 1000, since each starts from the same 1000-byte
                    // partial.
                    Assert.Contains("LaunchDorvedor.exe bytes=1000-", site.Server.Requests);
                    File.Delete(partial);
                }
            }
        }

        [Fact]
        public void MismatchIsFetchedAgainOnceThenFails() {
            using (UpdateSite site = Site()) {
                UpdateClient client = site.Client;
                BootstrapManifest manifest = client.FetchBootstrapManifest(CancellationToken.None);
                // A wrong partial of the full length is dropped and the file fetched once more.
                File.WriteAllBytes(site.Game.File("LaunchDorvedor.exe.partial"), new byte[Big.Length]);
                // A partial already at full length does not match the hash, so DownloadFile
                // reports HashMismatch and deletes it.
                Assert.Equal(RangeResult.HashMismatch, client.DownloadFile(manifest.Files.Find(f => f.Path == "LaunchDorvedor.exe"), delegate { }, CancellationToken.None));
                Assert.False(File.Exists(site.Game.File("LaunchDorvedor.exe.partial")));
                File.WriteAllBytes(site.Game.File("LaunchDorvedor.exe.partial"), new byte[Big.Length]);
                // With the same bad partial, the install recovers because a mismatched file is
                // fetched again once.
                client.InstallBootstrap(manifest, null, CancellationToken.None);
                Assert.Equal(Big, File.ReadAllBytes(site.Game.File("LaunchDorvedor.exe")));
                // The served file no longer matches the manifest computed at start.
                File.WriteAllText(site.Served.File("data/table.txt"), "ROWS");
                // The second fetch mismatches too, so the install gives up with an error naming
                // the file.
                LauncherException error = Assert.Throws<LauncherException>(() => client.InstallBootstrap(manifest, null, CancellationToken.None));
                Assert.Contains("data/table.txt", error.Message);
            }
        }

        [Fact]
        public void CancelStopsTheDownload() {
            using (UpdateSite site = Site())
            using (CancellationTokenSource cancel = new CancellationTokenSource()) {
                UpdateClient client = site.Client;
                BootstrapManifest manifest = client.FetchBootstrapManifest(CancellationToken.None);
                // The first progress report cancels the token, so the install stops with an
                // OperationCanceledException or a subclass.
                Assert.ThrowsAny<OperationCanceledException>(() => client.InstallBootstrap(manifest, delegate { cancel.Cancel(); }, cancel.Token));
                // No final file is left after a cancelled install.
                Assert.False(File.Exists(site.Game.File("LaunchDorvedor.exe")));
            }
        }

        [Fact]
        public void PlainHttpNeedsTheInsecureSetting() {
            // Plain http without the insecure setting is refused, and ftp is refused even with it.
            Assert.Throws<LauncherException>(() => new UpdateClient(new LauncherConfig { UpdateBaseUrl = "http://127.0.0.1:1/" }, "."));
            Assert.Throws<LauncherException>(() => new UpdateClient(new LauncherConfig { UpdateBaseUrl = "ftp://127.0.0.1/", AllowInsecureTransport = true }, "."));
            new UpdateClient(new LauncherConfig { UpdateBaseUrl = "https://updates.test.invalid" }, ".");
        }

        [Fact]
        public void EndpointsComeFromTheServerThenTheCacheThenLauncherIni() {
            using (UpdateSite site = new UpdateSite(delegate(TempFolder served) {
                File.WriteAllText(served.File("endpoints.json"), EndpointListTests.Document);
            })) {
                // The first resolution uses the signed list fetched from the server, listing ids
                // eu-1 and tls.
                EndpointResolution fresh = site.Client.ResolveEndpoints();
                Assert.Equal(EndpointSource.SignedList, fresh.Source);
                Assert.StartsWith("endpoints source=signedlist ids=eu-1,tls issued=", fresh.Describe());
                // Without the file the server answers 404, so the client falls back to its cached
                // copy and keeps the 404 in Reason.
                File.Delete(site.Served.File("endpoints.json"));
                EndpointResolution cached = site.Client.ResolveEndpoints();
                Assert.Equal(EndpointSource.LastKnownGood, cached.Source);
                Assert.Equal("eu-1,tls", cached.List.Ids());
                Assert.True(cached.Reason.Contains("404"), cached.Reason);
                // Rewriting the cached copy with earlier year prefixes makes it expired, so
                // neither server nor cache is usable.
                File.WriteAllText(Path.Combine(site.Game.Path, ".dorvedor-update", "endpoints.json"), EndpointListTests.Document.Replace("2030-", "2025-").Replace("2026-", "2024-"));
                EndpointResolution fallback = site.Client.ResolveEndpoints();
                Assert.Equal(EndpointSource.Fallback, fallback.Source);
                // The fallback endpoint comes from GameServerHost and GameServerPort in the
                // config.
                Assert.Equal("127.0.0.1:7000", fallback.List.Endpoints[0].Address);
                Assert.Contains("expired", fallback.Reason);
            }
        }

        [Fact]
        public void ChooserTakesThePreferenceElseAReachableEndpoint() {
            TcpListener up = new TcpListener(IPAddress.Loopback, 0);
            up.Start();
            try {
                EndpointList list = new EndpointList();
                // "gone" points at a freed port with nothing listening, but has the larger weight.
                list.Endpoints.Add(new GameEndpoint { Id = "gone", Host = "127.0.0.1", Port = UpdateSite.FreePort(), Weight = 100 });
                list.Endpoints.Add(new GameEndpoint { Id = "up", Host = "127.0.0.1", Port = ((IPEndPoint)up.LocalEndpoint).Port, Weight = 1 });
                EndpointProbeResult probe;
                // With no preference, the reachable endpoint wins over a heavier unreachable one,
                // and the probe records a plain connection.
                Assert.Equal("up", EndpointChooser.Choose(list, new RoutePreference(), out probe).Id);
                Assert.True(probe.Reachable);
                Assert.False(probe.UsedTls);
                // A preferred route is taken even when unreachable; the probe still reports it as
                // down.
                Assert.Equal("gone", EndpointChooser.Choose(list, new RoutePreference { RouteId = "gone" }, out probe).Id);
                Assert.False(probe.Reachable);
                // An unknown route id is ignored and choice falls back to probing.
                Assert.Equal("up", EndpointChooser.Choose(list, new RoutePreference { RouteId = "missing" }, out probe).Id);
                up.Stop();
                // Nothing answers: the heaviest endpoint is taken.
                Assert.Equal("gone", EndpointChooser.Choose(list, new RoutePreference(), out probe).Id);
            } finally {
                // Stopping in finally releases the listener even when an assertion fails early.
                up.Stop();
            }
        }
    }
}
