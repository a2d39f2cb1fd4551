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
            Console.Error.WriteLine("usage: StandIns update-server FOLDER PORT [--ignore-range]");
            return 2;
        }
    }
}
