using System;
using System.IO;
using System.Net;
using TorriTec.StandIns;
using Xunit;

namespace TorriTec.Launcher.Tests {
    public class AuthTests {
        /// <summary>
        /// Creates one account whose address and password the tests reuse. The caller owns the
        /// returned backend and must dispose it so its port is freed.
        /// </summary>
        private static AuthBackend Backend() {
            AuthBackend backend = new AuthBackend(UpdateSite.FreePort(), "pilot@test.invalid", "secret-pass");
            backend.Start();
            return backend;
        }

        /// <summary>
        /// The backend's plain-http loopback address gets through ResolveBaseOrigin because the
        /// origin test below accepts loopback http.
        /// </summary>
        private static LauncherAuthClient Client(string address) {
            return new LauncherAuthClient(LauncherAuthClient.ResolveBaseOrigin(address));
        }

        [Fact]
        public void SignedLoginAsksForTheDeviceCodeOnce() {
            using (AuthBackend backend = Backend()) {
                LauncherAuthClient client = Client(backend.Address);
                Assert.Equal(new Uri(backend.Address), client.BaseOrigin);
                LauncherAuthResponse first = client.Login("pilot@test.invalid", "secret-pass", true, null);
                Assert.Equal("device_code_required", first.Status);
                LauncherAuthResponse resent = client.ResendCode(first.ChallengeId);
                Assert.Equal("code_sent", resent.Status);
                Assert.Equal("invalid_code", Assert.Throws<LauncherAuthApiException>(() => client.VerifyDevice(resent.ChallengeId, "wrong")).Code);
                Assert.False(string.IsNullOrEmpty(client.VerifyDevice(resent.ChallengeId, backend.LastCode, "test host").SessionToken));
                // The same device key is trusted from now on.
                Assert.Equal("ok", client.Login("pilot@test.invalid", "secret-pass", false, "en").Status);
            }
        }

        [Fact]
        public void RegisterTelegramAndSessionCallsAreAccepted() {
            using (AuthBackend backend = Backend()) {
                LauncherAuthClient client = Client(backend.Address);
                string challenge = client.RegisterStart("new@test.invalid", "de").ChallengeId;
                Assert.Equal("verified", client.RegisterVerify(challenge, backend.LastCode).Status);
                string session = client.RegisterComplete(challenge, "long-password", "long-password", true).SessionToken;
                LauncherAuthResponse telegram = client.TelegramStart(false, null);
                Assert.Equal("pending", client.TelegramStatus(telegram.ChallengeId).Status);
                new WebClient().DownloadString(telegram.Link);
                Assert.Equal("confirmed", client.TelegramStatus(telegram.ChallengeId).Status);
                Assert.NotNull(client.TelegramComplete(telegram.ChallengeId, null, null, null).SessionToken);
                Assert.Equal(session, client.RestoreSession(session).SessionToken);
                Assert.NotNull(client.MintTicket(session).Ticket);
                client.Logout(session);
                Assert.Equal("invalid_session", Assert.Throws<LauncherAuthApiException>(() => client.MintTicket(session)).Code);
            }
        }

        [Fact]
        public void FailuresMapToStatusAndCode() {
            using (AuthBackend backend = Backend()) {
                LauncherAuthApiException wrong = Assert.Throws<LauncherAuthApiException>(() => Client(backend.Address).Login("pilot@test.invalid", "nope", false, null));
                Assert.Equal(401, wrong.Status);
                Assert.Equal("invalid_credentials", wrong.Code);
                Assert.Equal(404, Assert.Throws<LauncherAuthApiException>(() => Client(backend.Address).RegisterComplete("unknown", "a", "a", false)).Status);
            }
            // With a null origin the client fails with auth_unconfigured and sends nothing.
            Assert.Equal("auth_unconfigured", Assert.Throws<LauncherAuthApiException>(() => new LauncherAuthClient(null).MintTicket("t")).Code);
            // The port comes from FreePort and nothing listens on it, so there is no HTTP reply at
            // all. That case is reported as Status 0 with network_error.
            LauncherAuthApiException offline = Assert.Throws<LauncherAuthApiException>(() => Client("http://127.0.0.1:" + UpdateSite.FreePort() + "/").MintTicket("t"));
            Assert.Equal(0, offline.Status);
            Assert.Equal("network_error", offline.Code);
            using (UpdateSite site = new UpdateSite(delegate(TempFolder served) {
                Directory.CreateDirectory(Path.Combine(served.Path, "v1", "auth"));
                File.WriteAllText(Path.Combine(served.Path, "v1", "auth", "ticket"), new string('x', 16385));
                File.WriteAllText(Path.Combine(served.Path, "v1", "auth", "login"), "not json");
            })) {
                LauncherAuthClient client = Client(site.Server.Address);
                Assert.Equal("response_too_large", Assert.Throws<LauncherAuthApiException>(() => client.MintTicket("t")).Code);
                Assert.Equal("invalid_response", Assert.Throws<LauncherAuthApiException>(() => client.Login("a", "b", false, null)).Code);
            }
        }

        [Fact]
        public void OriginIsHttpsOrLoopbackHttpWithNothingExtra() {
            Assert.Equal("http://127.0.0.1:5000/", LauncherAuthClient.ResolveBaseOrigin(" http://127.0.0.1:5000 ").AbsoluteUri);
            Assert.Equal("https://auth.test.invalid/", LauncherAuthClient.ResolveBaseOrigin("https://auth.test.invalid").AbsoluteUri);
            Assert.Null(LauncherAuthClient.ResolveBaseOrigin("http://auth.test.invalid/"));
            Assert.Null(LauncherAuthClient.ResolveBaseOrigin("https://user@auth.test.invalid/"));
            Assert.Null(LauncherAuthClient.ResolveBaseOrigin("https://auth.test.invalid/?x=1"));
            Assert.Null(LauncherAuthClient.ResolveBaseOrigin(""));
        }
    }
}
