// Stand-in for the Dorvedor game gateway: accepts connections on a port, logs each one and the bytes
// it receives, and with a certificate (.pfx) speaks TLS on that port instead.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace TorriTec.StandIns {
    public sealed class Gateway : IDisposable {
        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        public int Accepted;

        public Gateway(IPAddress address, int port, X509Certificate2 certificate) {
            listener = new TcpListener(address, port);
            this.certificate = certificate;
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start() {
            listener.Start();
            new Thread(delegate() {
                while (true) {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
                    Interlocked.Increment(ref Accepted);
                    ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client) {
            string peer = client.Client.RemoteEndPoint.ToString();
            Console.WriteLine("gateway: accepted " + peer + (certificate == null ? "" : " (TLS)"));
            try {
                Stream stream = client.GetStream();
                if (certificate != null) {
                    SslStream ssl = new SslStream(stream);
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    stream = ssl;
                }
                byte[] buffer = new byte[4096];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    Console.WriteLine("gateway: " + peer + " sent " + read.ToString(CultureInfo.InvariantCulture) + " bytes: "
                        + Encoding.ASCII.GetString(buffer, 0, read).Trim());
            } catch (Exception ex) {
                Console.WriteLine("gateway: " + peer + " " + ex.Message);
            } finally {
                client.Close();
                Console.WriteLine("gateway: closed " + peer);
            }
        }

        public void Dispose() {
            listener.Stop();
        }
    }
}
