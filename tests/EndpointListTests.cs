/*
 * Feeds UTF-8 JSON bytes to EndpointList.Parse. One valid document with a plain endpoint and a TLS
 * endpoint must parse with all its fields. Each malformed document must make the whole parse throw
 * LauncherException, rather than dropping the bad entry.
 */
using System.Text;
using Xunit;

namespace TorriTec.Launcher.Tests {
    public class EndpointListTests {
        /// <summary>
        /// The second endpoint has both tls_port and tls_sni_domain, and its expiry falls after its
        /// issue time, so every check in the fault cases passes here.
        /// </summary>
        internal const string Document = "{\"schema\":1,\"issued_at\":\"2026-01-01T00:00:00Z\",\"expires_at\":\"2030-01-01T00:00:00Z\",\"endpoints\":["
            + "{\"id\":\"eu-1\",\"host\":\"127.0.0.1\",\"port\":7000,\"weight\":2,\"label\":\"Europe\"},"
            + "{\"id\":\"tls\",\"host\":\"127.0.0.2\",\"port\":7001,\"weight\":1,\"tls_port\":443,\"tls_sni_domain\":\"game.test\"}]}";

        private static EndpointList Parse(string json) {
            return EndpointList.Parse(Encoding.UTF8.GetBytes(json));
        }

        [Fact]
        public void ParsesEndpointsWithTheirTlsSettings() {
            EndpointList list = Parse(Document);
            Assert.Equal("eu-1,tls", list.Ids());
            Assert.Equal("Europe", list.Endpoints[0].Label);
            Assert.False(list.Endpoints[0].HasTls);
            Assert.Equal("g3.game.test", list.Endpoints[1].TlsSniForOffset(3));
            Assert.NotNull(list.Find("tls", "127.0.0.2", 7001));
        }

        [Theory]
        [InlineData("not json")]
        [InlineData("[1]")]
        [InlineData("{\"schema\":2}")]
        [InlineData("{\"schema\":\"1\"}")]
        [InlineData("\"schema\":1,\"issued_at\":\"2026-01-01T00:00:00Z\",\"expires_at\":\"2025-01-01T00:00:00Z\",\"endpoints\":[{\"id\":\"a\",\"host\":\"127.0.0.1\",\"port\":1,\"weight\":1}]")]
        [InlineData("\"schema\":1,\"issued_at\":\"2026-01-01T00:00:00Z\",\"expires_at\":\"2030-01-01T00:00:00Z\",\"endpoints\":[{\"id\":\"a\",\"host\":\"127.0.0.1\",\"port\":1,\"weight\":1},{\"id\":\"a\",\"host\":\"127.0.0.3\",\"port\":1,\"weight\":1}]")]
        [InlineData("\"schema\":1,\"issued_at\":\"2026-01-01T00:00:00Z\",\"expires_at\":\"2030-01-01T00:00:00Z\",\"endpoints\":[{\"id\":\"a\",\"host\":\"127.0.0.1\",\"port\":1,\"weight\":1,\"tls_port\":443}]")]
        [InlineData("\"schema\":1,\"issued_at\":\"2026-01-01T00:00:00Z\",\"expires_at\":\"2030-01-01T00:00:00Z\",\"endpoints\":[{\"id\":\"a\",\"host\":\"127.000.0.1\",\"port\":1,\"weight\":1}]")]
        [InlineData("\"schema\":1,\"issued_at\":\"2026-01-01T00:00:00Z\",\"expires_at\":\"2030-01-01T00:00:00Z\",\"endpoints\":[{\"id\":\"a\",\"host\":\"127.0.0.1\",\"port\":1.5,\"weight\":1}]")]
        public void RejectsTheWholeListOnAnyFault(string json) {
            // Only the later cases start with a quote; they are written without outer braces and
            // are wrapped into an object here. The first four cases are parsed exactly as given.
            if (json.StartsWith("\"")) json = "{" + json + "}";
            Assert.Throws<LauncherException>(() => Parse(json));
        }
    }
}
