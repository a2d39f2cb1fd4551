using System;
using System.Net;
using System.Threading;

namespace TorriTec.Launcher {
    internal sealed class BootstrapManifest { }

    internal sealed class UpdateClient {
        /// <summary>TLS 1.2 and 1.3 for https update addresses.</summary>
        public static void ConfigureTransport() {
            try {
                ServicePointManager.SecurityProtocol = (SecurityProtocolType)(3072 | 12288);
            } catch (NotSupportedException) {
                ServicePointManager.SecurityProtocol = (SecurityProtocolType)3072;
            }
        }

        public UpdateClient(LauncherConfig config, string root) {
            throw new NotSupportedException("Updates come with issue 3.");
        }

        public BootstrapManifest FetchBootstrapManifest(CancellationToken cancel) {
            throw new NotSupportedException("Updates come with issue 3.");
        }

        public void InstallBootstrap(BootstrapManifest manifest, Action<UpdateProgress> report, CancellationToken cancel) {
            throw new NotSupportedException("Updates come with issue 3.");
        }
    }

    internal sealed class LauncherForm : System.Windows.Forms.Form {
        public LauncherForm(LauncherConfig config, string root, Skin skin) {
            throw new NotSupportedException("The update window comes with issue 6.");
        }
    }

    internal static class MacroPreviewProgram {
        public static int Run(string[] args) {
            throw new NotSupportedException("The macro preview comes with issue 4.");
        }
    }
}

namespace TorriTec.ClientRelease {
    internal static class GuardedLauncherMode3 {
        public static byte[] SignDeviceProfile(uint slot, Func<byte[], byte[]> messageForSpki, out byte[] spki) {
            throw new NotSupportedException("Device-key signing comes with issue 5.");
        }
    }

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
