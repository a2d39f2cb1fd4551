/*
 * Forwards loopback TCP connections to one configured IPv4 endpoint over TLS. Start binds five
 * loopback listeners on OS-assigned ports, each served by its own background accept thread. Each
 * accepted connection gets a worker thread that dials the endpoint's TLS port, authenticates using
 * the SNI name for that listener's offset, and then copies bytes in both directions. Probe reuses
 * the same connect and handshake helpers to measure reachability. The static protocol preference
 * is shared by all relays and probes, and tracked sockets let Dispose close every open session
 * after the listeners stop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading;

namespace TorriTec.Launcher {
    internal sealed class GameTlsRelay : IDisposable {
        /// <summary>
        /// Number of listeners, and therefore the offsets 0 to 4 passed to TlsSniForOffset. Start
        /// also caps the endpoint port at 65535 minus 4, that is 65531, so the port plus any offset
        /// stays within range.
        /// </summary>
        public const int PortSpan = 5;
        /// <summary>
        /// Both relay timeouts apply per upstream connection; Probe uses its own caller-supplied
        /// budget instead.
        /// </summary>
        public const int ConnectTimeoutMs = 10000;
        public const int HandshakeTimeoutMs = 10000;
        /// <summary>
        /// One buffer of this size is allocated per direction per relayed connection.
        /// </summary>
        private const int CopyBufferBytes = 16 * 1024;
        /// <summary>
        /// Held as int so _preferredProtocols can go through the int overloads of
        /// Thread.VolatileRead and VolatileWrite; each use casts it to SslProtocols.
        /// </summary>
        private const int ProtocolTls12 = 3072;
        private const int ProtocolTls13 = 12288;
        /// <summary>
        /// Shared by every relay and probe in the process. It is only ever lowered, to
        /// TLS 1.2, so one rejected TLS 1.3 handshake makes all later handshakes request 1.2 only.
        /// </summary>
        private static int _preferredProtocols = ProtocolTls12 | ProtocolTls13;

        public readonly GameEndpoint Endpoint;
        public readonly ushort[] LocalPorts;

        public string GatewayDialAddress {
            get { return "127.0.0.1:" + LocalPorts[0].ToString(CultureInfo.InvariantCulture); }
        }

        private readonly IPAddress _targetIp;
        private readonly TcpListener[] _listeners;
        private readonly Thread[] _acceptThreads;
        /// <summary>
        /// Volatile so accept threads see the flag Dispose sets without taking a lock.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Guards _activeClients, which holds every local and upstream socket currently open so
        /// Dispose can close them.
        /// </summary>
        private readonly object _sessionsGate = new object();
        private readonly List<TcpClient> _activeClients = new List<TcpClient>();

        private GameTlsRelay(GameEndpoint endpoint, IPAddress targetIp, TcpListener[] listeners,
                             ushort[] localPorts) {
            Endpoint = endpoint;
            _targetIp = targetIp;
            _listeners = listeners;
            LocalPorts = localPorts;
            _acceptThreads = new Thread[listeners.Length];
            // offset is copied into a per-iteration local because a lambda capturing the for
            // variable i would see its final value.
            for (int i = 0; i < listeners.Length; i++) {
                int offset = i;
                Thread t = new Thread(delegate() { AcceptLoop(offset); });
                t.IsBackground = true;
                t.Name = "DorvedorTlsRelay-" + offset.ToString(CultureInfo.InvariantCulture);
                _acceptThreads[i] = t;
                t.Start();
            }
        }

        public static GameTlsRelay Start(GameEndpoint endpoint) {
            // Requires a TLS-capable endpoint whose port leaves room for all PortSpan offsets.
            if (endpoint == null || !endpoint.HasTls || endpoint.Port < 1 || endpoint.Port > 65535 - (PortSpan - 1)) {
                throw new InvalidOperationException("Endpoint does not support TLS 443 relay.");
            }
            IPAddress targetIp;
            if (!TryParseTargetIp(endpoint.Host, out targetIp)) {
                throw new InvalidOperationException("Endpoint host is not a valid IPv4 target.");
            }
            TcpListener[] listeners = new TcpListener[PortSpan];
            ushort[] localPorts = new ushort[PortSpan];
            try {
                for (int offset = 0; offset < PortSpan; offset++) {
                    // Port 0 lets the OS choose a free port; binding only to loopback keeps the
                    // listeners off external interfaces.
                    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                    // ExclusiveAddressUse has to be set before Start binds the socket.
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket,
                                                    SocketOptionName.ExclusiveAddressUse, true);
                    listener.Start(16);
                    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    if (port <= 0 || port > 65535) {
                        throw new IOException("Loopback listener bound an invalid port.");
                    }
                    listeners[offset] = listener;
                    localPorts[offset] = (ushort)port;
                }
                return new GameTlsRelay(endpoint, targetIp, listeners, localPorts);
            } catch {
                for (int i = 0; i < listeners.Length; i++) {
                    if (listeners[i] != null) {
                        try { listeners[i].Stop(); } catch { }
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// A null endpoint returns a default-constructed result. The TLS probe gets a fixed 3000 ms
        /// budget, and any TLS failure falls through to EndpointChooser.DirectProbe.
        /// </summary>
        public static EndpointProbeResult ProbeEndpoint(GameEndpoint endpoint, bool preferTls) {
            EndpointProbeResult outcome = new EndpointProbeResult();
            if (endpoint == null) {
                return outcome;
            }
            int rttMs;
            if (preferTls && endpoint.HasTls && Probe(endpoint, 3000, out rttMs)) {
                outcome.Reachable = true;
                outcome.UsedTls = true;
                outcome.RttMs = rttMs;
                return outcome;
            }
            return EndpointChooser.DirectProbe(endpoint);
        }

        /// <summary>
        /// Two attempts share one timeoutMs budget, and the second runs only after a TLS 1.3
        /// rejection lowers the shared preference. rttMs reports TCP connect time only, with a
        /// minimum of 1 ms.
        /// </summary>
        public static bool Probe(GameEndpoint endpoint, int timeoutMs, out int rttMs) {
            rttMs = -1;
            if (endpoint == null || !endpoint.HasTls || timeoutMs <= 0) {
                return false;
            }
            IPAddress targetIp;
            if (!TryParseTargetIp(endpoint.Host, out targetIp)) {
                return false;
            }
            string sni = endpoint.TlsSniForOffset(0);
            if (string.IsNullOrEmpty(sni)) {
                return false;
            }
            Stopwatch total = Stopwatch.StartNew();
            for (int attempt = 0; attempt < 2; attempt++) {
                int remainingMs = timeoutMs - (int)total.ElapsedMilliseconds;
                if (remainingMs <= 0) {
                    return false;
                }
                TcpClient client = null;
                SslStream ssl = null;
                // Snapshotted per attempt so ShouldDowngradeToTls12 judges the protocols this
                // handshake actually requested.
                SslProtocols requested = (SslProtocols)Thread.VolatileRead(ref _preferredProtocols);
                try {
                    client = new TcpClient(AddressFamily.InterNetwork);
                    client.NoDelay = true;
                    Stopwatch attemptWatch = Stopwatch.StartNew();
                    if (!ConnectWithTimeout(client, targetIp, endpoint.TlsPort, remainingMs)) {
                        return false;
                    }
                    int tcpRtt = (int)Math.Max(1, attemptWatch.ElapsedMilliseconds);
                    int remainingTls = timeoutMs - (int)total.ElapsedMilliseconds;
                    // The handshake always gets at least 200 ms; with timeoutMs 3000 and a 2950 ms
                    // connect, 50 ms remain and are raised to 200, so the total can exceed the
                    // budget.
                    if (remainingTls < 200) {
                        remainingTls = 200;
                    }
                    ssl = new SslStream(client.GetStream(), false, ValidateServerCertificate);
                    if (!AuthenticateWithTimeout(ssl, client, sni, requested, remainingTls)) {
                        return false;
                    }
                    // A handshake that succeeds on any protocol other than exactly TLS 1.2 or 1.3
                    // counts as unreachable.
                    if (!IsModernTls(ssl.SslProtocol)) {
                        return false;
                    }
                    rttMs = tcpRtt;
                    return true;
                } catch (Exception ex) {
                    if (attempt == 0 && ShouldDowngradeToTls12(requested, ex)) {
                        Thread.VolatileWrite(ref _preferredProtocols, ProtocolTls12);
                        continue;
                    }
                    return false;
                } finally {
                    // Runs on every path, including continue, so each attempt's socket and stream
                    // are released before the next one.
                    SafeDispose(ssl);
                    SafeCloseClient(client);
                }
            }
            return false;
        }

        // TLS 1.3 might not be supported on some Windows releases or security
        // protocol stack configurations. If a handshake requesting TLS 1.3 fails
        // because the operating system rejects the protocol itself, retry
        // once using TLS 1.2 and remember the fallback. Other
        // endpoint failures still fail closed immediately.
        private static bool ShouldDowngradeToTls12(SslProtocols requested, Exception ex) {
            // Walks the whole InnerException chain, because the OS rejection may be wrapped. A
            // request that was already TLS 1.2 only never qualifies, which limits each caller to
            // one retry.
            if ((requested & (SslProtocols)ProtocolTls13) == 0 || ex == null) {
                return false;
            }
            Exception walk = ex;
            while (walk != null) {
                if (walk is ArgumentException || walk is NotSupportedException) {
                    return true;
                }
                Win32Exception win32 = walk as Win32Exception;
                if (win32 != null) {
                    int code = win32.NativeErrorCode;
                    if (code == unchecked((int)0x80090302) || // SEC_E_UNSUPPORTED_FUNCTION
                        code == unchecked((int)0x80090331)) { // SEC_E_ALGORITHM_MISMATCH
                        return true;
                    }
                }
                walk = walk.InnerException;
            }
            return false;
        }

        internal static bool IsModernTls(SslProtocols protocol) {
            // Compares for equality rather than testing flags, so a combined value of both bits
            // does not match.
            int v = (int)protocol;
            return v == ProtocolTls12 || v == ProtocolTls13;
        }

        // Hard contract: canonical strict IPv4 only. DNS names and loopback
        // hosts are rejected because the relay must only dial the configured
        // IPv4 endpoint.
        private static bool TryParseTargetIp(string host, out IPAddress address) {
            address = null;
            // After the canonical-form check, TryParse must yield an InterNetwork address, and
            // IsLoopback rejects any 127.x.x.x address.
            if (!EndpointList.IsCanonicalIPv4(host)) {
                return false;
            }
            IPAddress ip;
            if (!IPAddress.TryParse(host, out ip) ||
                ip.AddressFamily != AddressFamily.InterNetwork) {
                return false;
            }
            if (IPAddress.IsLoopback(ip)) {
                return false;
            }
            address = ip;
            return true;
        }

        private static bool ValidateServerCertificate(object sender, X509Certificate certificate,
                                                      X509Chain chain, SslPolicyErrors sslPolicyErrors) {
            // Fail-closed: the upstream peer must present a certificate with a
            // valid chain and name; any policy error rejects it.
            return sslPolicyErrors == SslPolicyErrors.None && certificate != null;
        }

        /// <summary>
        /// On timeout the client is closed so the pending connect is abandoned. EndConnect rethrows
        /// connect failures such as SocketException to the caller.
        /// </summary>
        private static bool ConnectWithTimeout(TcpClient client, IPAddress ip, int port, int timeoutMs) {
            IAsyncResult connect = client.BeginConnect(ip, port, null, null);
            using (WaitHandle wait = connect.AsyncWaitHandle) {
                if (!wait.WaitOne(timeoutMs)) {
                    SafeCloseClient(client);
                    return false;
                }
                client.EndConnect(connect);
                return client.Connected;
            }
        }

        private static bool AuthenticateWithTimeout(SslStream ssl, TcpClient client, string sniHost,
                                                    SslProtocols requested, int timeoutMs) {
            // Socket timeouts also bound reads and writes inside the handshake; HandleConnection
            // resets them to 0 afterwards.
            client.ReceiveTimeout = timeoutMs;
            client.SendTimeout = timeoutMs;
            // No client certificates are sent, and revocation checking is off because the fourth
            // argument is false.
            IAsyncResult authenticate = ssl.BeginAuthenticateAsClient(
                sniHost, null, requested, false, null, null);
            using (WaitHandle wait = authenticate.AsyncWaitHandle) {
                // Closing the client on timeout makes the pending handshake fail.
                // EndAuthenticateAsClient rethrows handshake errors, which the callers pass to
                // ShouldDowngradeToTls12.
                if (!wait.WaitOne(timeoutMs)) {
                    SafeCloseClient(client);
                    return false;
                }
                ssl.EndAuthenticateAsClient(authenticate);
            }
            if (!ssl.IsAuthenticated) {
                return false;
            }
            return ssl.IsEncrypted;
        }

        /// <summary>
        /// A SocketException is treated as transient and retried after 25 ms unless the relay is
        /// disposed. ObjectDisposedException or InvalidOperationException, as raised after Stop,
        /// end the loop.
        /// </summary>
        private void AcceptLoop(int offset) {
            TcpListener listener = _listeners[offset];
            while (!_disposed) {
                TcpClient local = null;
                try {
                    local = listener.AcceptTcpClient();
                } catch (SocketException) {
                    if (_disposed) {
                        break;
                    }
                    Thread.Sleep(25);
                    continue;
                } catch (ObjectDisposedException) {
                    break;
                } catch (InvalidOperationException) {
                    break;
                }
                // A connection accepted while Dispose was running is closed rather than relayed.
                if (_disposed) {
                    SafeCloseClient(local);
                    break;
                }
                // Each connection gets its own background thread; the number of concurrent
                // connections has no cap.
                Thread worker = new Thread(delegate() { HandleConnection(local, offset); });
                worker.IsBackground = true;
                worker.Start();
            }
        }

        private void HandleConnection(TcpClient localClient, int offset) {
            TcpClient upstream = null;
            SslStream ssl = null;
            NetworkStream localStream = null;
            Thread reverse = null;
            try {
                localClient.NoDelay = true;
                // Tracked first, so Dispose can close the local socket even while the upstream
                // dial is still blocking.
                TrackClient(localClient);
                string sni = Endpoint.TlsSniForOffset(offset);
                // An offset with no SNI name closes the local connection without dialing.
                if (string.IsNullOrEmpty(sni)) {
                    return;
                }
                for (int attempt = 0; attempt < 2; attempt++) {
                    SslProtocols requested = (SslProtocols)Thread.VolatileRead(ref _preferredProtocols);
                    upstream = new TcpClient(AddressFamily.InterNetwork);
                    upstream.NoDelay = true;
                    TrackClient(upstream);
                    if (!ConnectWithTimeout(upstream, _targetIp, Endpoint.TlsPort, ConnectTimeoutMs)) {
                        return;
                    }
                    ssl = new SslStream(upstream.GetStream(), false, ValidateServerCertificate);
                    try {
                        if (!AuthenticateWithTimeout(ssl, upstream, sni, requested, HandshakeTimeoutMs)) {
                            return;
                        }
                        if (!IsModernTls(ssl.SslProtocol)) {
                            return;
                        }
                        // Leaves the loop holding the authenticated ssl and upstream pair.
                        break;
                    } catch (Exception ex) {
                        if (attempt == 0 && ShouldDowngradeToTls12(requested, ex)) {
                            Thread.VolatileWrite(ref _preferredProtocols, ProtocolTls12);
                            SafeDispose(ssl);
                            ssl = null;
                            // The failed upstream is untracked and closed before the retry creates
                            // and tracks a new one.
                            UntrackAndClose(upstream);
                            upstream = null;
                            continue;
                        }
                        throw;
                    }
                }
                // Also covers the loop ending without a break, so only a completed handshake
                // reaches the copy phase.
                if (ssl == null || upstream == null) {
                    return;
                }
                // Clears the handshake timeouts so an idle relayed session is not cut off by a
                // read or write timeout.
                upstream.ReceiveTimeout = 0;
                upstream.SendTimeout = 0;
                localClient.ReceiveTimeout = 0;
                localClient.SendTimeout = 0;
                localStream = localClient.GetStream();
                // Copies local to TLS on a second thread. When the local side ends, it half-closes
                // the upstream send side so the server sees end of stream.
                reverse = new Thread(delegate() {
                    try {
                        Pump(localStream, ssl);
                    } catch (Exception) {
                    } finally {
                        SafeShutdownSend(upstream);
                    }
                });
                reverse.IsBackground = true;
                reverse.Start();
                // Copies TLS to local on this thread, half-closes the local send side, and then
                // waits up to 2 s for the other direction to finish.
                Pump(ssl, localStream);
                SafeShutdownSend(localClient);
                reverse.Join(2000);
            } catch (Exception) {
                // Fail-closed relay: any socket/TLS error on this connection closes both sides in finally.
            } finally {
                // Closing both sockets unblocks a reverse thread stuck in Read, which the bounded
                // Join then waits for.
                SafeDispose(ssl);
                SafeDispose(localStream);
                UntrackAndClose(upstream);
                UntrackAndClose(localClient);
                if (reverse != null && reverse.IsAlive) {
                    try { reverse.Join(1000); } catch { }
                }
            }
        }

        private static void Pump(Stream source, Stream destination) {
            byte[] buffer = new byte[CopyBufferBytes];
            try {
                while (true) {
                    int read = source.Read(buffer, 0, buffer.Length);
                    // A zero-byte read is end of stream and ends this direction normally.
                    if (read <= 0) {
                        break;
                    }
                    destination.Write(buffer, 0, read);
                }
            } catch (IOException) {
                // Abrupt peer resets are expected on connection failure; HandleConnection closes
                // both endpoints in its finally block.
            } catch (SocketException) {
            } catch (ObjectDisposedException) {
            } catch (InvalidOperationException) {
            }
        }

        private void TrackClient(TcpClient client) {
            lock (_sessionsGate) {
                // The disposed check and the Add share the lock with Dispose's snapshot, so no
                // socket can be added after Dispose has taken its copy. The thrown
                // ObjectDisposedException is swallowed by HandleConnection's catch.
                if (_disposed) {
                    SafeCloseClient(client);
                    throw new ObjectDisposedException("GameTlsRelay");
                }
                _activeClients.Add(client);
            }
        }

        private void UntrackAndClose(TcpClient client) {
            if (client == null) {
                return;
            }
            lock (_sessionsGate) {
                _activeClients.Remove(client);
            }
            SafeCloseClient(client);
        }

        /// <summary>
        /// A half-close signals end of stream to the peer while data can still flow in the other
        /// direction.
        /// </summary>
        private static void SafeShutdownSend(TcpClient client) {
            if (client == null) {
                return;
            }
            try {
                Socket raw = client.Client;
                if (raw != null && raw.Connected) {
                    raw.Shutdown(SocketShutdown.Send);
                }
            } catch {
            }
        }

        private static void SafeDispose(IDisposable resource) {
            if (resource == null) {
                return;
            }
            try { resource.Dispose(); } catch { }
        }

        private static void SafeCloseClient(TcpClient client) {
            if (client == null) {
                return;
            }
            try { client.Close(); } catch { }
        }

        /// <summary>
        /// Sets the flag first, then stops the listeners to unblock AcceptTcpClient, then closes a
        /// snapshot of all tracked sockets so blocked worker reads fail. Only the accept threads
        /// are joined, for up to 500 ms each; worker threads are background and are not waited for.
        /// </summary>
        public void Dispose() {
            if (_disposed) {
                return;
            }
            _disposed = true;
            for (int i = 0; i < _listeners.Length; i++) {
                if (_listeners[i] != null) {
                    try { _listeners[i].Stop(); } catch { }
                }
            }
            TcpClient[] active;
            lock (_sessionsGate) {
                active = _activeClients.ToArray();
                _activeClients.Clear();
            }
            for (int i = 0; i < active.Length; i++) {
                SafeCloseClient(active[i]);
            }
            for (int i = 0; i < _acceptThreads.Length; i++) {
                if (_acceptThreads[i] != null && _acceptThreads[i].IsAlive) {
                    try { _acceptThreads[i].Join(500); } catch { }
                }
            }
        }
    }
}
