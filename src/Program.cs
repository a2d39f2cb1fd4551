/*
 * Process entry point that picks one of four paths from the arguments and the install folder:
 * macro preview, the game run through KarosLauncher, the installer window, or the update window.
 * "--play" is removed from the arguments and acts only as a flag. The private canary check decides
 * both whether the legacy address steps run and whether the game path is taken without "--play".
 * Diagnostic session phases and outcomes are recorded along the UI paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using TorriTec.ClientRelease;
using TorriTec.Diagnostics;

namespace TorriTec.Launcher {
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            if (args.Length > 0 && args[0] == "--macro-preview") {
                // The mode argument itself is dropped, and the remaining arguments go to the
                // preview program unchanged.
                string[] previewArgs = new string[args.Length - 1];
                Array.Copy(args, 1, previewArgs, 0, previewArgs.Length);
                return MacroPreviewProgram.Run(previewArgs);
            }
            List<string> filtered = new List<string>();
            bool validatedGameStart = false;
            // "--play" is matched case-insensitively and never forwarded. All other arguments keep
            // their order.
            foreach (string argument in args) {
                if (string.Equals(argument, "--play", StringComparison.OrdinalIgnoreCase))
                    validatedGameStart = true;
                else filtered.Add(argument);
            }
            string root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            bool privateCanary;
            // Any exception from the canary check ends the process with exit code 1. A diagnostic
            // session is begun first, only to record this failure.
            try {
                privateCanary = PrivateAdminCanary.IsPresent(root);
            } catch (Exception) {
                LauncherDiagnosticSession.Begin(root, "update-window");
                LauncherDiagnosticSession.Phase("validate-private-canary");
                LauncherDiagnosticSession.Outcome("failure", "private canary marker is invalid");
                return 1;
            }
            if (!privateCanary) {
                LauncherConfig.EncodeLegacyAddresses(root);
                LauncherConfig.ForgetProductionGateway(root);
            }
            bool mode3DeviceSlot = false;
            foreach (string argument in filtered) {
                if (string.Equals(argument, "--mode3-device-slot", StringComparison.OrdinalIgnoreCase))
                    mode3DeviceSlot = true;
            }
            // The device-slot option is refused with exit code 1, and no window is shown, unless
            // the start was flagged with "--play" or the canary is present.
            if (mode3DeviceSlot && !validatedGameStart && !privateCanary)
                return 1;
            if (validatedGameStart || privateCanary) {
                // The GuardPresentation scope is disposed after KarosLauncher.Run returns, and
                // Run's result becomes the exit code.
                using (GuardPresentation.Start(filtered.ToArray()))
                    return KarosLauncher.Run(filtered.ToArray());
            }

            LauncherDiagnosticSession.Begin(root, "update-window");
            LauncherDiagnosticSession.Phase("startup");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            LauncherDiagnosticSession.Phase("configure-update-transport");
            UpdateClient.ConfigureTransport();
            // Runs before the try block. It swallows its own IO and access errors, so a leftover
            // file never blocks startup.
            CleanRetiredBuild(root);
            try {
                string installerFile;
                if (FirstRun.IsInstallerContext(root, out installerFile)) {
                    // In the installer context the language comes from the arguments and the root,
                    // not from the saved game language.
                    LauncherText.Select(GameLanguage.InstallerCode(filtered.ToArray(), root));
                    using (Skin installerSkin = Skin.Load())
                    using (InstallerWindow installer = new InstallerWindow(root, installerFile, installerSkin))
                        Application.Run(installer);
                    LauncherDiagnosticSession.Phase("completed");
                    LauncherDiagnosticSession.Outcome("closed", "installer window closed");
                    return 0;
                }
                LauncherText.Select(GameLanguage.LoadCode(root));
                LauncherConfig config = LauncherConfig.Load(root);
                LauncherDiagnosticSession.Phase("update-window");
                using (Skin skin = Skin.Load())
                using (LauncherForm form = new LauncherForm(config, root, skin))
                    Application.Run(form);
                LauncherDiagnosticSession.Phase("completed");
                LauncherDiagnosticSession.Outcome("closed", "update window closed");
                return 0;
            } catch (Exception ex) {
                LauncherDiagnosticSession.Outcome("failure", ex.GetType().Name + ": " + ex.Message);
                // Failures from here on show a message box with a localized prefix and the
                // exception message, and the process returns 1.
                string message = LauncherText.Pick("Не удалось запустить лаунчер TorriTec:\n\n",
                    "The TorriTec launcher could not start:\n\n");
                MessageBox.Show(message + ex.Message, "TorriTec", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Deletes "&lt;executable file name&gt;.old" next to the running executable if it exists.
        /// IO and access errors are ignored.
        /// </summary>
        private static void CleanRetiredBuild(string root) {
            try {
                string retired = Path.Combine(root, Path.GetFileName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location) + ".old");
                if (File.Exists(retired)) File.Delete(retired);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
    }
}
