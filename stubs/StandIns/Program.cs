// Stand-in launcher for the servers that can't be had here: it starts one of them on 127.0.0.1
// and serves until it is killed.
using System;
using System.Globalization;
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
            Console.Error.WriteLine("usage: StandIns update-server FOLDER PORT [--ignore-range]\n"
                + "       StandIns auth-backend PORT ACCOUNT PASSWORD");
            return 2;
        }
    }
}
