using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TorriTec.Launcher;

namespace TorriTec.ClientRelease {
    /// <summary>
    /// The session's UI thread (STA, with its own message loop) and its macro control panel.
    /// Dispose closes both.
    /// </summary>
    internal sealed class GuardPresentation : IDisposable {
        private readonly Thread thread;
        private readonly MacroControlPanel panel;

        /// <summary>The panel of the running session, or null.</summary>
        internal static MacroControlPanel Panel { get; private set; }

        private GuardPresentation() {
            ManualResetEvent shown = new ManualResetEvent(false);
            MacroControlPanel created = null;
            thread = new Thread(delegate() {
                created = new MacroControlPanel();
                created.StartPosition = FormStartPosition.Manual;
                created.Location = new System.Drawing.Point(Screen.PrimaryScreen.WorkingArea.Right - created.Width - 8, 8);
                created.Shown += delegate { shown.Set(); };
                Application.Run(created);
                shown.Set();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Name = "GuardPresentation";
            thread.Start();
            shown.WaitOne();
            panel = created;
            Panel = created;
        }

        public static IDisposable Start(string[] args) {
            return new GuardPresentation();
        }

        public void Dispose() {
            Panel = null;
            try {
                panel.BeginInvoke((MethodInvoker)panel.Close);
            } catch (InvalidOperationException) {
            }
            thread.Join(5000);
        }
    }

    /// <summary>
    /// The game start: endpoint, relay, ServerList.ten, the game process and the macro session
    /// beside it. Returns the game's exit code, or 1 after showing what failed.
    /// </summary>
    internal static class KarosLauncher {
        public static int Run(string[] args) {
            return Run(args, Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory));
        }

        internal static int Run(string[] args, string root) {
            GameTlsRelay relay = null;
            try {
                LauncherConfig config = LauncherConfig.Load(root);
                EndpointResolution resolution = new UpdateClient(config, root).ResolveEndpoints();
                Console.WriteLine(resolution.Describe());
                EndpointProbeResult probe;
                GameEndpoint endpoint = EndpointChooser.Choose(resolution.List, RoutePreference.Load(root), out probe);
                if (probe.UsedTls) {
                    relay = GameTlsRelay.Start(endpoint);
                    ServerListFile.Write(root, new GameEndpoint { Id = endpoint.Id, Host = "127.0.0.1", Port = relay.LocalPorts[0] });
                    Console.WriteLine("game endpoint " + endpoint.Id + " through the TLS relay at " + relay.GatewayDialAddress);
                } else {
                    ServerListFile.Write(root, endpoint);
                    Console.WriteLine("game endpoint " + endpoint.Id + " at " + endpoint.Address);
                }
                string image = Path.Combine(root, GameImage.BrandedName);
                if (!File.Exists(image)) image = Path.Combine(root, GameImage.LegacyName);
                if (!File.Exists(image))
                    throw new LauncherException(LauncherText.Pick("Игра не установлена: нет ", "The game is not installed: missing ") + GameImage.BrandedName);
                StringBuilder arguments = new StringBuilder();
                foreach (string argument in args)
                    arguments.Append(arguments.Length == 0 ? "" : " ").Append('"').Append(argument.Replace("\"", "\\\"")).Append('"');
                using (Process game = Process.Start(new ProcessStartInfo(image, arguments.ToString()) { WorkingDirectory = root, UseShellExecute = false })) {
                    RunMacroSession(root, game);
                    game.WaitForExit();
                    return game.ExitCode;
                }
            } catch (Exception ex) {
                Console.Error.WriteLine("game start failed: " + ex.Message);
                MessageBox.Show(ex.Message, "TorriTec", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            } finally {
                if (relay != null) relay.Dispose();
            }
        }

        /// <summary>
        /// Waits up to 10 s for the game's macro block; a game without one runs without macros.
        /// While the game runs, the session ticks every 20 ms on this thread.
        /// </summary>
        private static void RunMacroSession(string root, Process game) {
            string path = MacroBlock.PathFor(root, game.Id);
            Stopwatch clock = Stopwatch.StartNew();
            while (!File.Exists(path) && !game.HasExited && clock.ElapsedMilliseconds < 10000) Thread.Sleep(50);
            if (game.HasExited || !File.Exists(path)) return;
            MacroSession session;
            MacroBlock block = null;
            try {
                block = new MacroBlock(path, () => !game.HasExited);
                session = new MacroSession(root, block, (uint)game.Id, () => game.HasExited, GuardPresentation.Panel);
            } catch (Exception ex) {
                if (block != null) block.Dispose();
                // The game goes on without macros; the panel says why.
                Console.Error.WriteLine("macros unavailable: " + ex.Message);
                if (GuardPresentation.Panel != null) GuardPresentation.Panel.SetStatus(ex.Message);
                return;
            }
            using (session) {
                while (!game.HasExited) {
                    session.Tick(clock.ElapsedMilliseconds);
                    Thread.Sleep(20);
                }
            }
        }
    }
}

namespace TorriTec.Launcher {
    /// <summary>
    /// The game's 1024-byte macro block, mapped from .dorvedor-update/macro-PID.bin. Bytes 0..575
    /// carry keys and items (little-endian uint32: 0 magic, 4 heartbeat, 8 published sequence, 12
    /// command, 16..271 keys, 272 slot, 276 item, 280 world epoch, 284 quantity, 320 game flags,
    /// 324 applied sequence, 328..391 message); 576..895 are the menu block of MacroGameUiBridge.
    /// </summary>
    internal sealed class MacroBlock : IMacroTransport, IMacroMemory, IMacroConsumableTransport {
        public const int Size = 1024;
        private const uint Magic = 0x424B4D4E;
        private readonly MemoryMappedFile map;
        private readonly MemoryMappedViewAccessor view;
        private readonly Func<bool> alive;

        public MacroBlock(string path, Func<bool> gameRunning) {
            // Mono has no named maps shared between processes, so the block is file-backed.
            map = MemoryMappedFile.CreateFromFile(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite),
                null, Size, MemoryMappedFileAccess.ReadWrite, null, HandleInheritability.None, false);
            view = map.CreateViewAccessor(0, Size);
            alive = gameRunning;
        }

        internal static string PathFor(string root, int processId) {
            return Path.Combine(root, FirstRun.StateDirectoryName, "macro-" + processId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".bin");
        }

        public bool IsAlive { get { return alive(); } }

        public byte[] Read(int offset, int count) {
            byte[] data = new byte[count];
            view.ReadArray(offset, data, 0, count);
            return data;
        }

        public void Write(int offset, byte[] data) {
            view.WriteArray(offset, data, 0, data.Length);
        }

        MacroFeedback IMacroTransport.Read() {
            uint flags = view.ReadUInt32(320);
            byte[] message = Read(328, 64);
            int end = Array.IndexOf(message, (byte)0);
            return new MacroFeedback {
                Connected = view.ReadUInt32(0) == Magic && (flags & 1) != 0,
                InWorld = (flags & 2) != 0,
                TextInput = (flags & 4) != 0,
                AppliedSequence = view.ReadUInt32(324),
                Message = Encoding.UTF8.GetString(message, 0, end < 0 ? message.Length : end)
            };
        }

        /// <summary>The payload is written before the sequence that announces it.</summary>
        public void Publish(uint sequence, byte[] dikKeys) {
            view.Write(12, 1u);
            view.WriteArray(16, dikKeys, 0, 256);
            view.Write(8, sequence);
        }

        public void PublishConsumable(uint sequence, int slot, uint item, uint worldEpoch, uint quantity) {
            view.Write(12, 2u);
            view.Write(272, (uint)slot);
            view.Write(276, item);
            view.Write(280, worldEpoch);
            view.Write(284, quantity);
            view.Write(8, sequence);
        }

        public void Heartbeat() {
            view.Write(4, unchecked(view.ReadUInt32(4) + 1));
        }

        public void Dispose() {
            view.Dispose();
            map.Dispose();
        }
    }

    /// <summary>
    /// Macros beside the running game: playback, the in-game menu bridge and the control panel,
    /// joined on one thread. Panel events arrive on the panel's thread and are queued for Tick.
    /// </summary>
    internal sealed class MacroSession : IDisposable {
        private readonly string settingsPath;
        private readonly string language;
        private readonly MacroPlayback playback;
        private readonly MacroGameUiBridge bridge;
        private readonly MacroControlPanel panel;
        private readonly ConcurrentQueue<Action> queued = new ConcurrentQueue<Action>();
        private uint interruption;

        public MacroSession(string root, MacroBlock block, uint processId, Func<bool> gameExited, MacroControlPanel panel) {
            settingsPath = Path.Combine(root, MacroStore.FileName);
            language = GameLanguage.LoadCode(root);
            MacroProfile profile = MacroStore.Load(settingsPath);
            playback = new MacroPlayback(profile, block, processId, gameExited);
            bridge = new MacroGameUiBridge(profile, block, language);
            this.panel = panel;
            bridge.Pressed += playback.PressSlot;
            bridge.Released += playback.ReleaseSlot;
            bridge.Stop += playback.Stop;
            bridge.AutoPressed += delegate {
                playback.PressAuto(delegate { return new MacroAutoAction { Steps = MacroPresets.TargetAttackRepeat(0, true).Steps }; });
            };
            if (panel == null) return;
            panel.UpdateProfile(profile);
            panel.SlotRequested += delegate(int slot) { queued.Enqueue(delegate { playback.PressSlot(slot); }); };
            panel.SlotReleased += delegate(int slot) { queued.Enqueue(delegate { playback.ReleaseSlot(slot); }); };
            panel.StopRequested += delegate { queued.Enqueue(playback.Stop); };
            panel.SettingsRequested += OpenEditor;
        }

        /// <summary>On the panel's thread: the editor, whose saves reach playback, bridge and panel.</summary>
        private void OpenEditor() {
            MacroText text = new MacroText(language);
            try {
                MacroEditorForm editor = new MacroEditorForm(settingsPath, false, language);
                editor.ProfileSaved += delegate(MacroProfile saved) { ProfileSaved(saved); };
                editor.FormClosed += delegate { editor.Dispose(); };
                // Mono centres an owned window on its owner, and the panel sits at the top right.
                editor.StartPosition = FormStartPosition.CenterScreen;
                editor.Show(panel);
            } catch (Exception ex) {
                MessageBox.Show(panel, text["openError"] + "\r\n" + ex.Message, text["errorTitle"], MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        internal void ProfileSaved(MacroProfile saved) {
            queued.Enqueue(delegate {
                playback.SetProfile(saved);
                bridge.SetProfile(saved);
                if (panel != null) panel.UpdateProfile(saved);
            });
        }

        /// <summary>One 20 ms step: queued panel actions, playback, the menu, and the panel's view.</summary>
        public void Tick(long monotonicMilliseconds) {
            Action action;
            while (queued.TryDequeue(out action)) action();
            playback.Tick(monotonicMilliseconds);
            bridge.Poll(playback.RunningSlot);
            if (playback.InterruptionSequence != interruption) {
                interruption = playback.InterruptionSequence;
                if (playback.InterruptionReason >= MacroStopReason.TextInput && playback.InterruptionReason <= MacroStopReason.AutomationUncertain)
                    bridge.NotifyInterruption(interruption, playback.InterruptionReason);
            }
            if (panel == null) return;
            panel.SetRunningSlot(playback.RunningSlot == MacroPlayback.AutoSlot ? -1 : playback.RunningSlot);
            panel.SetStatus(playback.Status);
        }

        public void Dispose() {
            playback.Dispose();
        }
    }
}
