using System;

namespace TorriTec.Launcher {
    internal sealed class LauncherForm : System.Windows.Forms.Form {
        public LauncherForm(LauncherConfig config, string root, Skin skin) {
            throw new NotSupportedException("The update window comes with issue 6.");
        }
    }
}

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
