using System;

namespace TorriTec.ClientRelease {
    internal static class GuardPresentation {
        public static IDisposable Start(string[] args) {
            throw new NotSupportedException("The game session comes with issue 7.");
        }
    }

    internal static class KarosLauncher {
        public static int Run(string[] args) {
            throw new NotSupportedException("The game start comes with issue 7.");
        }
    }
}
