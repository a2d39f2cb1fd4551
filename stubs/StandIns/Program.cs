// Stand-in launcher for the servers that can't be had here: it starts one of them on 127.0.0.1
// and serves until it is killed.
using System;
using System.Globalization;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace TorriTec.StandIns {
    public static class Program {
        public static int Main(string[] args) {
            if (args.Length >= 3 && args[0] == "update-server") {
                UpdateServer server = new UpdateServer(args[1], int.Parse(args[2], CultureInfo.InvariantCulture),
                    Array.IndexOf(args, "--ignore-range") > 0);
                server.Start();
                Console.WriteLine("update server on " + server.Address + " serving " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
            if (args.Length == 4 && args[0] == "auth-backend") {
                AuthBackend backend = new AuthBackend(int.Parse(args[1], CultureInfo.InvariantCulture), args[2], args[3]);
                backend.Start();
                Console.WriteLine("account backend on " + backend.Address + " with account " + args[2]);
                Thread.Sleep(Timeout.Infinite);
            }
            if ((args.Length == 3 || args.Length == 5) && args[0] == "gateway") {
                Gateway gateway = new Gateway(IPAddress.Parse(args[1]), int.Parse(args[2], CultureInfo.InvariantCulture),
                    args.Length == 5 ? new X509Certificate2(args[3], args[4]) : null);
                gateway.Start();
                Console.WriteLine("gateway on " + args[1] + ":" + gateway.Port + (args.Length == 5 ? " with TLS" : ""));
                Thread.Sleep(Timeout.Infinite);
            }
            Console.Error.WriteLine("usage: StandIns update-server FOLDER PORT [--ignore-range]\n"
                + "       StandIns gateway ADDRESS PORT [CERTIFICATE.pfx PASSWORD]\n"
                + "       StandIns auth-backend PORT ACCOUNT PASSWORD");
            return 2;
        }
    }
}
