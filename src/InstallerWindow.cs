/*
 * Runs a first-run install from a borderless, skin-painted window and moves through the states
 * Choosing, Installing, and then Done or Failed. Clicking the action button validates the typed
 * folder, hides the input controls and starts a background thread. That thread fetches and
 * installs the base game through UpdateClient, copies the launcher settings file, creates the
 * chosen shortcuts and then starts the installed launcher. The worker never touches controls
 * directly: every UI change goes through UiInvoke, and OnPaint redraws from the shared status,
 * notice and progress fields. A small static class at the end checks a root folder for an exactly
 * spelled marker file with fixed contents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace TorriTec.Launcher
{
    /// <summary>
    /// First-run installer: a borderless skinned window with a folder field (browsable),
    /// ticked shortcut checkboxes and an Install button. It downloads the base game and,
    /// on completion, starts the installed launcher and closes.
    /// </summary>
    internal sealed class InstallerWindow : Form
    {
        /// <summary>
        /// Choosing is the only state in which the folder field, the Browse button and the
        /// checkboxes are shown. Installing is entered from BeginInstall, Done from
        /// LaunchInstalled, and Failed from Fail.
        /// </summary>
        private enum Step { Choosing, Installing, Done, Failed }

        /// <summary>
        /// Folder this program runs from; launcher.ini and the config are read from here, not from
        /// the install target.
        /// </summary>
        private readonly string _ownRoot;
        private readonly Skin _skin;
        private readonly TextBox _path;
        private readonly Button _browse;
        private readonly Button _action;
        private readonly Font _labelFont;
        private readonly Font _valueFont;
        private readonly Font _noticeFont;
        private readonly Font _buttonFont;
        private readonly Hotspot _closeButton;
        private readonly Hotspot _startMenuSpot;
        private readonly Hotspot _desktopSpot;

        /// <summary>
        /// Both shortcut options start ticked. RunInstall copies their values once at thread start,
        /// so clicks after that have no effect on the install.
        /// </summary>
        private bool _wantStartMenu = true;
        private bool _wantDesktop = true;

        /// <summary>
        /// Read and written on the UI thread only; the worker changes it through UiInvoke
        /// callbacks.
        /// </summary>
        private Step _step = Step.Choosing;
        private string _statusText = "";
        /// <summary>
        /// Two-line text drawn centred above the controls. It is replaced by the target path during
        /// install and by the error text on failure.
        /// </summary>
        private string _noticeText;
        /// <summary>
        /// Swapped as a whole object by Report, so painting always sees one consistent snapshot of
        /// progress.
        /// </summary>
        private UpdateProgress _progress = new UpdateProgress();
        /// <summary>
        /// Set once in BeginInstall before the worker starts, and read by the worker and by
        /// LaunchInstalled.
        /// </summary>
        private string _target;
        private Thread _worker;
        /// <summary>
        /// Created per install. The Cancel button and OnFormClosing trip it, and RunInstall passes
        /// its token into the download calls.
        /// </summary>
        private CancellationTokenSource _cancel;

        /// <summary>
        /// Set when a left press lands outside every hotspot, so dragging any empty part of the
        /// skin moves the window.
        /// </summary>
        private bool _dragging;
        private Point _dragOrigin;

        /// <summary>
        /// Builds a fixed-size window that is not scaled and paints its own chrome; only the path
        /// box and the two buttons are real controls.
        /// </summary>
        public InstallerWindow(string ownRoot, string suggestedPath, Skin skin)
        {
            _ownRoot = ownRoot;
            _skin = skin;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(SkinLayout.WindowWidth, SkinLayout.WindowHeight);
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            Text = LauncherText.Pick("\u0423\u0441\u0442\u0430\u043d\u043e\u0432\u043a\u0430 TorriTec", "TorriTec Setup");
            if (skin.App != null)
            {
                Icon = skin.App;
            }
            ShowInTaskbar = true;
            DoubleBuffered = true;
            // UserPaint and AllPaintingInWmPaint leave all background and chrome drawing to
            // OnPaint, and double buffering stops flicker during progress redraws.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Black;
            KeyPreview = true;
            _labelFont = new Font("Tahoma", 8.0f, FontStyle.Bold, GraphicsUnit.Point);
            _valueFont = new Font("Tahoma", 8.0f, FontStyle.Regular, GraphicsUnit.Point);
            _noticeFont = new Font("Tahoma", 8.5f, FontStyle.Regular, GraphicsUnit.Point);
            _buttonFont = new Font("Tahoma", 10.0f, FontStyle.Bold, GraphicsUnit.Point);

            _noticeText = LauncherText.Pick(
                "\u0418\u0433\u0440\u0430 \u0431\u0443\u0434\u0435\u0442 \u0443\u0441\u0442\u0430\u043d\u043e\u0432\u043b\u0435\u043d\u0430 \u0432 \u043f\u0430\u043f\u043a\u0443, \u0432\u044b\u0431\u0440\u0430\u043d\u043d\u0443\u044e \u043d\u0438\u0436\u0435.\r\n"
                + "\u0420\u0430\u0437\u043c\u0435\u0440 \u0437\u0430\u0433\u0440\u0443\u0437\u043a\u0438: \u043e\u043a\u043e\u043b\u043e 2,6 \u0413\u0411.",
                "The game will be installed to the folder chosen below.\r\n"
                + "Download size: about 2.6 GB.");

            // The styled strip — no control border; only the coloured TextBox.
            _path = new TextBox();
            // The TextBox sits inset inside the 330x24 box that OnPaint draws at (52,355), so the
            // painted fill and border act as its frame.
            _path.SetBounds(57, 359, 320, 17);
            _path.BorderStyle = BorderStyle.None;
            _path.BackColor = Color.FromArgb(24, 19, 14);
            _path.ForeColor = Palette.Value;
            _path.Font = _noticeFont;
            _path.Text = suggestedPath;
            Controls.Add(_path);

            _browse = new Button();
            _browse.SetBounds(392, 355, 100, 25);
            // Shared flat styling for both buttons; only the font differs.
            ThemeButton(_browse, _valueFont);
            _browse.Text = LauncherText.Pick("\u041e\u0431\u0437\u043e\u0440...", "Browse...");
            _browse.Click += OnBrowse;
            Controls.Add(_browse);

            _action = new Button();
            _action.SetBounds(508, 388, 140, 40);
            _action.TabIndex = 0;
            ThemeButton(_action, _buttonFont);
            _action.Text = LauncherText.Pick("\u0423\u0441\u0442\u0430\u043d\u043e\u0432\u0438\u0442\u044c", "Install");
            _action.Click += OnAction;
            Controls.Add(_action);
            // Enter starts the install while choosing. BeginInstall clears this so Enter cannot
            // trigger Cancel by accident.
            AcceptButton = _action;
            // Focus is set on Shown rather than in the constructor because the controls cannot
            // take focus before the window is visible.
            Shown += delegate { _action.Focus(); };

            _closeButton = new Hotspot();
            _closeButton.Bounds = SkinLayout.CloseBox;
            _startMenuSpot = new Hotspot();
            _startMenuSpot.Bounds = new Rectangle(52, 391, 240, 18);
            // Each checkbox is only a painted hotspot; a click flips the flag and repaints the
            // tick.
            _startMenuSpot.Click = delegate { _wantStartMenu = !_wantStartMenu; Invalidate(); };
            _desktopSpot = new Hotspot();
            _desktopSpot.Bounds = new Rectangle(52, 415, 240, 18);
            _desktopSpot.Click = delegate { _wantDesktop = !_wantDesktop; Invalidate(); };

            MouseDown += OnMouseDownHandler;
            MouseMove += OnMouseMoveHandler;
            MouseUp += OnMouseUpHandler;
            KeyDown += OnKeyDownHandler;
        }

        /// <summary>
        /// Flat style is needed for FlatAppearance's border and hover colours to take effect.
        /// </summary>
        private static void ThemeButton(Button button, Font font)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Palette.BarBottom;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(56, 42, 22);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(30, 22, 12);
            button.BackColor = Color.FromArgb(38, 29, 17);
            button.ForeColor = Palette.Label;
            button.Font = font;
        }

        /// <summary>
        /// Opens a folder picker and writes the result back to the path field, adding the fixed
        /// product folder name unless the picked folder already has that name.
        /// </summary>
        private void OnBrowse(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = LauncherText.Pick(
                    "\u041a\u0443\u0434\u0430 \u0443\u0441\u0442\u0430\u043d\u043e\u0432\u0438\u0442\u044c TorriTec?",
                    "Choose where to install TorriTec");
                try
                {
                    // Seeds the dialog with the parent of the typed path, because the path usually
                    // ends in a "TorriTec" folder that does not exist yet. Empty or malformed
                    // text throws in GetFullPath, and the dialog then opens at its default.
                    string current = Path.GetDirectoryName(Path.GetFullPath(_path.Text.Trim()));
                    if (current != null && Directory.Exists(current))
                    {
                        dialog.SelectedPath = current;
                    }
                }
                catch (Exception) { }
                // Cancel or close leaves the typed path untouched.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                string chosen = dialog.SelectedPath;
                // TrimEnd keeps a trailing backslash from hiding the last folder name. Picking
                // "D:\Games\" gives "D:\Games\TorriTec", while "D:\Games\TorriTec" is kept
                // as is.
                string leaf = Path.GetFileName(chosen.TrimEnd('\\'));
                if (!string.Equals(leaf, "TorriTec", StringComparison.OrdinalIgnoreCase))
                {
                    chosen = Path.Combine(chosen, "TorriTec");
                }
                _path.Text = chosen;
            }
        }

        /// <summary>
        /// One button serves three roles, chosen by the current state: start the install, request
        /// cancellation, or close the window once the install is Done or Failed.
        /// </summary>
        private void OnAction(object sender, EventArgs e)
        {
            if (_step == Step.Choosing)
            {
                BeginInstall();
                return;
            }
            if (_step == Step.Installing)
            {
                // Disabled until Fail re-enables it, so repeated clicks cannot queue further
                // cancels while the worker winds down.
                _action.Enabled = false;
                if (_cancel != null)
                {
                    _cancel.Cancel();
                }
                return;
            }
            Close();
        }

        /// <summary>
        /// Validates the path on the UI thread, switches the window to the Installing layout, and
        /// then starts the worker.
        /// </summary>
        private void BeginInstall()
        {
            string chosen = _path.Text.Trim();
            bool usable = false;
            try
            {
                // A relative name is refused, and GetFullPath throws on malformed text, which
                // leaves usable false. An empty field is rejected before the call.
                usable = chosen.Length > 0 && Path.IsPathRooted(chosen) && Path.IsPathRooted(Path.GetFullPath(chosen));
            }
            catch (Exception) { }
            if (!usable)
            {
                MessageBox.Show(this,
                    LauncherText.Pick(
                        "\u042d\u0442\u043e\u0442 \u043f\u0443\u0442\u044c \u043d\u0435 \u043f\u043e\u0434\u0445\u043e\u0434\u0438\u0442 \u0434\u043b\u044f \u0443\u0441\u0442\u0430\u043d\u043e\u0432\u043a\u0438. \u0423\u043a\u0430\u0436\u0438\u0442\u0435 \u043f\u043e\u043b\u043d\u044b\u0439 \u043f\u0443\u0442\u044c \u043a \u043f\u0430\u043f\u043a\u0435.",
                        "That does not look like a usable folder path."),
                    "TorriTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // From here on the typed field is ignored; the worker and the launch step use _target.
            _target = chosen;
            _step = Step.Installing;
            _path.Visible = false;
            _browse.Visible = false;
            _startMenuSpot.Enabled = false;
            _desktopSpot.Enabled = false;
            AcceptButton = null;
            _action.Text = LauncherText.Pick("\u041e\u0442\u043c\u0435\u043d\u0430", "Cancel");
            _statusText = LauncherText.Pick("\u041f\u043e\u0434\u0433\u043e\u0442\u043e\u0432\u043a\u0430...", "Preparing...");
            _noticeText = LauncherText.Pick("\u0423\u0441\u0442\u0430\u043d\u043e\u0432\u043a\u0430 \u0432:\r\n", "Installing to:\r\n") + _target;
            Invalidate();

            // The token source must exist before the thread starts, because RunInstall reads
            // _cancel.Token as its first step.
            _cancel = new CancellationTokenSource();
            _worker = new Thread(RunInstall);
            _worker.IsBackground = true;
            // STA apartment for the worker thread, which creates the shortcuts.
            _worker.SetApartmentState(ApartmentState.STA);
            _worker.Start();
        }

        /// <summary>
        /// Runs on the worker thread. Each failure ends in Fail, which puts the window in the
        /// Failed state with a message; success hands the final steps back to the UI thread.
        /// </summary>
        private void RunInstall()
        {
            // The flags are captured here so later checkbox clicks on the UI thread cannot change
            // what gets created.
            CancellationToken cancel = _cancel.Token;
            bool wantStartMenu = _wantStartMenu;
            bool wantDesktop = _wantDesktop;
            try
            {
                Directory.CreateDirectory(_target);
                // The state subfolder is created up front, before any download runs.
                Directory.CreateDirectory(Path.Combine(_target, FirstRun.StateDirectoryName));
                LauncherConfig config = LauncherConfig.Load(_ownRoot);
                UpdateClient updater = new UpdateClient(config, _target);

                SetStatus(LauncherText.Pick(
                    "\u041f\u043e\u0434\u043a\u043b\u044e\u0447\u0435\u043d\u0438\u0435 \u043a \u0441\u0435\u0440\u0432\u0435\u0440\u0443 \u0443\u0441\u0442\u0430\u043d\u043e\u0432\u043a\u0438...",
                    "Connecting base installer..."));
                BootstrapManifest bootstrap = updater.FetchBootstrapManifest(cancel);
                SetStatus(LauncherText.Pick(
                    "\u0417\u0430\u0433\u0440\u0443\u0437\u043a\u0430 \u0431\u0430\u0437\u043e\u0432\u043e\u0439 \u0432\u0435\u0440\u0441\u0438\u0438 \u0438\u0433\u0440\u044b...",
                    "Downloading base game..."));
                updater.InstallBootstrap(bootstrap, delegate(UpdateProgress p) { Report(p); }, cancel);

                // Copies the running program's settings file into the new install, replacing any
                // copy already there. Without it, the install's own defaults apply.
                string sourceIni = Path.Combine(_ownRoot, "launcher.ini");
                if (File.Exists(sourceIni))
                {
                    File.Copy(sourceIni, Path.Combine(_target, "launcher.ini"), true);
                }
                // A finished download that does not contain the launcher executable counts as a
                // failed install.
                string launcher = Path.Combine(_target, FirstRun.LauncherFileName);
                if (!File.Exists(launcher))
                {
                    throw new LauncherException(LauncherText.Pick(
                        "\u0423\u0441\u0442\u0430\u043d\u043e\u0432\u043a\u0430 \u0437\u0430\u0432\u0435\u0440\u0448\u0438\u043b\u0430\u0441\u044c, \u043d\u043e \u0432 \u043f\u0430\u043f\u043a\u0435 \u043d\u0435\u0442 LaunchDorvedor.exe.",
                        "The install completed but LaunchDorvedor.exe is missing."));
                }

                // Shortcut failures are returned rather than thrown, so they produce a warning and
                // do not stop the launch.
                ShortcutResult shortcuts = Shortcuts.Create(launcher, wantStartMenu, wantDesktop);
                // Queued with BeginInvoke, so the warning box and the launch run on the UI thread
                // after the worker has returned.
                UiInvoke(delegate
                {
                    _statusText = LauncherText.Pick(
                        "\u0413\u043e\u0442\u043e\u0432\u043e \u2014 \u0437\u0430\u043f\u0443\u0441\u043a TorriTec...", "Done - starting TorriTec...");
                    _noticeText = _statusText;
                    _progress.TotalFraction = 1.0;
                    _progress.TotalText = "";
                    Invalidate();
                    // The warning is modal and shown before the launcher starts, so the install
                    // window stays open until it is dismissed.
                    if (shortcuts.HasFailures)
                    {
                        MessageBox.Show(this, ShortcutWarning(shortcuts), "TorriTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    LaunchInstalled(launcher);
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the button or from closing the window ends here. When the
                // window is already closed, UiInvoke drops the update.
                Fail(LauncherText.Pick(
                    "\u0423\u0441\u0442\u0430\u043d\u043e\u0432\u043a\u0430 \u043e\u0442\u043c\u0435\u043d\u0435\u043d\u0430.", "Installation cancelled."));
            }
            catch (LauncherException ex)
            {
                Fail(ex.Message);
            }
            catch (WebException ex)
            {
                // The WebException status enum, not its message, is put into the text. A timeout,
                // for example, shows its status name in the brackets.
                Fail(string.Format(CultureInfo.InvariantCulture, LauncherText.Pick(
                    "\u041d\u0435 \u0443\u0434\u0430\u043b\u043e\u0441\u044c \u0441\u0432\u044f\u0437\u0430\u0442\u044c\u0441\u044f \u0441 \u0441\u0435\u0440\u0432\u0435\u0440\u043e\u043c \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u0439 ({0}). \u041f\u0440\u043e\u0432\u0435\u0440\u044c\u0442\u0435 \u043f\u043e\u0434\u043a\u043b\u044e\u0447\u0435\u043d\u0438\u0435 \u0438 \u043f\u043e\u043f\u0440\u043e\u0431\u0443\u0439\u0442\u0435 \u0441\u043d\u043e\u0432\u0430.",
                    "Cannot reach the update server ({0}). Check your connection and try again."), ex.Status));
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
            }
        }

        /// <summary>
        /// English text uses the result's own FailureMessage. The other language builds the
        /// sentence from FailureNames, mapping "Desktop" to one phrase and every other name to the
        /// second.
        /// </summary>
        private static string ShortcutWarning(ShortcutResult shortcuts)
        {
            if (!LauncherText.Russian)
            {
                return "TorriTec was installed successfully, but " + shortcuts.FailureMessage
                    + "\r\n\r\nYou can still start the game from its install folder.";
            }
            List<string> places = new List<string>();
            foreach (string failedShortcut in shortcuts.FailureNames)
            {
                places.Add(failedShortcut == "Desktop"
                    ? "\u043d\u0430 \u0440\u0430\u0431\u043e\u0447\u0435\u043c \u0441\u0442\u043e\u043b\u0435"
                    : "\u0432 \u043c\u0435\u043d\u044e \u00ab\u041f\u0443\u0441\u043a\u00bb");
            }
            // The lead-in phrase depends on whether one shortcut or several failed, and the places
            // are joined with a conjunction; two failures produce two phrases.
            return "TorriTec"
                + " \u0443\u0441\u0442\u0430\u043d\u043e\u0432\u043b\u0435\u043d, "
                + (places.Count == 1
                    ? "\u043d\u043e \u043d\u0435 \u0443\u0434\u0430\u043b\u043e\u0441\u044c \u0441\u043e\u0437\u0434\u0430\u0442\u044c \u044f\u0440\u043b\u044b\u043a "
                    : "\u043d\u043e \u043d\u0435 \u0443\u0434\u0430\u043b\u043e\u0441\u044c \u0441\u043e\u0437\u0434\u0430\u0442\u044c \u044f\u0440\u043b\u044b\u043a\u0438 ")
                + string.Join(" \u0438 ", places.ToArray()) + ".\r\n\r\n"
                + "\u0418\u0433\u0440\u0443 \u0432\u0441\u0435\u0433\u0434\u0430 \u043c\u043e\u0436\u043d\u043e \u0437\u0430\u043f\u0443\u0441\u0442\u0438\u0442\u044c \u0438\u0437 \u043f\u0430\u043f\u043a\u0438 \u0443\u0441\u0442\u0430\u043d\u043e\u0432\u043a\u0438.";
        }

        /// <summary>
        /// Runs on the UI thread. On success it marks the step Done and closes this window; on
        /// failure it leaves the window open in the Failed state.
        /// </summary>
        private void LaunchInstalled(string launcher)
        {
            try
            {
                ProcessStartInfo start = new ProcessStartInfo();
                start.FileName = launcher;
                start.WorkingDirectory = _target;
                // Shell execute starts the launcher as its own process, with the install folder as
                // its working directory.
                start.UseShellExecute = true;
                Process.Start(start);
            }
            catch (Exception ex)
            {
                Fail(LauncherText.Pick(
                    "\u0418\u0433\u0440\u0430 \u0443\u0441\u0442\u0430\u043d\u043e\u0432\u043b\u0435\u043d\u0430, \u043d\u043e \u043b\u0430\u0443\u043d\u0447\u0435\u0440 \u043d\u0435 \u0437\u0430\u043f\u0443\u0441\u0442\u0438\u043b\u0441\u044f: ",
                    "Installed, but the launcher did not start: ") + ex.Message);
                return;
            }
            // Done is set before Close, so Done is the state seen while the window closes.
            _step = Step.Done;
            Close();
        }

        /// <summary>
        /// Status changes from the worker reach the UI only through UiInvoke.
        /// </summary>
        private void SetStatus(string text)
        {
            UiInvoke(delegate
            {
                _statusText = text;
                Invalidate();
            });
        }

        /// <summary>
        /// Localises the progress snapshot on the worker thread, then hands it to the UI thread. An
        /// empty Stage keeps the previous status line.
        /// </summary>
        private void Report(UpdateProgress progress)
        {
            progress = UpdateProgressText.LocalizedProgress(progress);
            UiInvoke(delegate
            {
                _progress = progress;
                if (progress.Stage.Length > 0)
                {
                    _statusText = progress.Stage;
                }
                Invalidate();
            });
        }

        /// <summary>
        /// Switches to the Failed state, whose red status and notice are drawn by OnPaint, and
        /// re-enables the button as a Close button.
        /// </summary>
        private void Fail(string text)
        {
            UiInvoke(delegate
            {
                _step = Step.Failed;
                _statusText = LauncherText.Pick("\u0423\u0441\u0442\u0430\u043d\u043e\u0432\u043a\u0430 \u043d\u0435 \u0443\u0434\u0430\u043b\u0430\u0441\u044c.", "Installation failed.");
                _noticeText = text;
                _action.Text = LauncherText.Pick("\u0417\u0430\u043a\u0440\u044b\u0442\u044c", "Close");
                _action.Enabled = true;
                Invalidate();
            });
        }

        /// <summary>
        /// Any close, including Escape and the painted close box, requests cancellation of a
        /// running install. The worker is a background thread, so it does not keep the process
        /// alive.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_cancel != null)
            {
                _cancel.Cancel();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Runs an action on the UI thread: queued with BeginInvoke when called from the worker,
        /// run at once otherwise. Calls made once the form is gone are dropped.
        /// </summary>
        private void UiInvoke(MethodInvoker action)
        {
            // The try below catches the case where the handle is destroyed between this check and
            // BeginInvoke.
            if (IsDisposed || Disposing)
            {
                return;
            }
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Hit-test order for the mouse handlers; the first hotspot that contains the point wins.
        /// </summary>
        private IEnumerable<Hotspot> AllSpots()
        {
            yield return _closeButton;
            yield return _startMenuSpot;
            yield return _desktopSpot;
        }

        /// <summary>
        /// A left press either arms a hotspot or starts a window drag, never both.
        /// </summary>
        private void OnMouseDownHandler(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            foreach (Hotspot spot in AllSpots())
            {
                if (spot.Contains(e.Location))
                {
                    spot.Pressed = true;
                    Invalidate();
                    return; // a control surface, not the window grip
                }
            }
            // Client coordinates of the grab point are kept for the move handler.
            _dragging = true;
            _dragOrigin = e.Location;
        }

        /// <summary>
        /// While dragging, it moves the window. Otherwise it updates hover state and the cursor,
        /// and repaints only when some hover flag changed.
        /// </summary>
        private void OnMouseMoveHandler(object sender, MouseEventArgs e)
        {
            if (_dragging)
            {
                // The window follows the mouse by the distance from the grab point. A grab at
                // (10,5) followed by a move to (30,5) shifts the window 20 pixels right; after the
                // move the point under the cursor is the grab point again.
                Location = new Point(Location.X + e.X - _dragOrigin.X, Location.Y + e.Y - _dragOrigin.Y);
                return;
            }
            bool redraw = false;
            bool onAny = false;
            foreach (Hotspot spot in AllSpots())
            {
                bool now = spot.Contains(e.Location);
                onAny = onAny || now;
                if (now != spot.Hover)
                {
                    spot.Hover = now;
                    redraw = true;
                }
            }
            Cursor = onAny ? Cursors.Hand : Cursors.Default;
            if (redraw)
            {
                Invalidate();
            }
        }

        /// <summary>
        /// A click fires only when the press and the release land on the same hotspot. Each pressed
        /// flag up to the clicked spot is cleared.
        /// </summary>
        private void OnMouseUpHandler(object sender, MouseEventArgs e)
        {
            if (_dragging)
            {
                _dragging = false;
                return;
            }
            foreach (Hotspot spot in AllSpots())
            {
                bool clicked = spot.Pressed && spot.Contains(e.Location);
                spot.Pressed = false;
                if (clicked)
                {
                    // The close box has no Click delegate and is handled here by identity.
                    if (ReferenceEquals(spot, _closeButton))
                    {
                        Close();
                    }
                    else if (spot.Click != null)
                    {
                        spot.Click();
                    }
                    return;
                }
            }
            // Reached when no click fired; this repaints to drop any pressed look.
            Invalidate();
        }

        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// Paints the whole window each time: the background, the close box, the notice, and then
        /// either the choosing controls or the status line, size text and progress bar.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            // The background image is stretched to the fixed window size from SkinLayout.
            g.DrawImage(_skin.InstallerBackground, 0, 0, SkinLayout.WindowWidth, SkinLayout.WindowHeight);

            Image close = _closeButton.Hover ? _skin.CloseHover : _skin.CloseNormal;
            g.DrawImage(close, SkinLayout.CloseBox.X, SkinLayout.CloseBox.Y, SkinLayout.CloseBox.Width, SkinLayout.CloseBox.Height);

            DrawNotice(g);

            // In every other state the progress view takes the place of the input controls, which
            // BeginInstall has hidden.
            if (_step == Step.Choosing)
            {
                using (SolidBrush label = new SolidBrush(Palette.Label))
                {
                    g.DrawString(
                        LauncherText.Pick("\u0423\u0441\u0442\u0430\u043d\u043e\u0432\u0438\u0442\u044c \u0432:", "Install to:"),
                        _labelFont, label, 52f, 338f);
                }
                // This frame surrounds the borderless path TextBox, which is set inside it at
                // (57,359).
                Rectangle box = new Rectangle(52, 355, 330, 24);
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(24, 19, 14)))
                {
                    g.FillRectangle(fill, box);
                }
                using (Pen border = new Pen(Palette.BarBottom))
                {
                    g.DrawRectangle(border, box);
                }
                DrawCheck(g, _startMenuSpot, _wantStartMenu,
                    LauncherText.Pick("\u042f\u0440\u043b\u044b\u043a \u0432 \u043c\u0435\u043d\u044e \u00ab\u041f\u0443\u0441\u043a\u00bb", "Create a Start Menu shortcut"));
                DrawCheck(g, _desktopSpot, _wantDesktop,
                    LauncherText.Pick("\u042f\u0440\u043b\u044b\u043a \u043d\u0430 \u0440\u0430\u0431\u043e\u0447\u0435\u043c \u0441\u0442\u043e\u043b\u0435", "Create a Desktop shortcut"));
            }
            else
            {
                // Long status text is cut with an ellipsis on one line, so it cannot run into the
                // right-aligned size text.
                using (SolidBrush status = new SolidBrush(_step == Step.Failed ? Palette.Error : Palette.Label))
                using (StringFormat ellipsis = new StringFormat())
                {
                    ellipsis.Trimming = StringTrimming.EllipsisCharacter;
                    ellipsis.FormatFlags = StringFormatFlags.NoWrap;
                    g.DrawString(_statusText, _labelFont, status,
                        new Rectangle(52, 338, 250, 14), ellipsis);
                }
                using (SolidBrush size = new SolidBrush(Palette.Value))
                using (StringFormat numeric = new StringFormat())
                {
                    numeric.Alignment = StringAlignment.Far;
                    numeric.FormatFlags = StringFormatFlags.NoWrap;
                    g.DrawString(_progress.TotalText, _valueFont, size,
                        new Rectangle(302, 338, 190, 14), numeric);
                }
                // The bar uses the same top edge as the hidden path box, so it takes that box's
                // place.
                Rectangle trough = new Rectangle(SkinLayout.BarLeft, 355, SkinLayout.BarWidth, SkinLayout.BarHeight);
                DrawTrough(g, trough, _progress.TotalFraction);
            }
        }

        /// <summary>
        /// Draws a 13x13 box in the top-left of the hotspot, with the label to its right. The box
        /// border and the label change colour while hovered.
        /// </summary>
        private void DrawCheck(Graphics g, Hotspot spot, bool ticked, string label)
        {
            // The 2-pixel offset roughly centres the box in the 18-pixel-high hotspot.
            Rectangle box = new Rectangle(spot.Bounds.X, spot.Bounds.Y + 2, 13, 13);
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(24, 19, 14)))
            {
                g.FillRectangle(fill, box);
            }
            using (Pen border = new Pen(spot.Hover ? Palette.LinkHover : Palette.BarBottom))
            {
                g.DrawRectangle(border, box);
            }
            if (ticked)
            {
                using (Pen tick = new Pen(Palette.Label, 2.0f))
                {
                    // The tick is two strokes, a short downstroke and then a longer rise, drawn
                    // inside the box.
                    g.DrawLine(tick, box.X + 3, box.Y + 6, box.X + 5, box.Y + 9);
                    g.DrawLine(tick, box.X + 5, box.Y + 9, box.X + 10, box.Y + 3);
                }
            }
            using (SolidBrush text = new SolidBrush(spot.Hover ? Palette.LinkHover : Palette.Value))
            {
                g.DrawString(label, _valueFont, text, box.Right + 6, spot.Bounds.Y + 2);
            }
        }

        /// <summary>
        /// Centred in a 560x40 area, which fits the two-line notice. Longer text is trimmed with an
        /// ellipsis.
        /// </summary>
        private void DrawNotice(Graphics g)
        {
            Rectangle area = new Rectangle(70, 294, 560, 40);
            Color color = _step == Step.Failed ? Palette.Error : Palette.NewsTitle;
            using (SolidBrush brush = new SolidBrush(color))
            using (StringFormat center = new StringFormat())
            {
                center.Alignment = StringAlignment.Center;
                center.Trimming = StringTrimming.EllipsisCharacter;
                g.DrawString(_noticeText, _noticeFont, brush, area, center);
            }
        }

        /// <summary>
        /// Draws the empty trough, then the full fill image clipped to the completed width, so the
        /// fill is cut off rather than squeezed.
        /// </summary>
        private void DrawTrough(Graphics g, Rectangle trough, double fraction)
        {
            g.DrawImage(_skin.BarTrough, trough);
            // Zero or negative progress shows just the empty trough.
            if (fraction <= 0.0)
            {
                return;
            }
            // Values above 1 are clamped. A 400-pixel trough at 0.37 gives Math.Round(148.0) = 148
            // pixels of fill.
            int width = (int)Math.Round(trough.Width * Math.Min(1.0, fraction));
            if (width <= 0)
            {
                return;
            }
            // The clip is saved before intersecting and restored afterwards, so later drawing is
            // not cut to the bar.
            Region previous = g.Clip;
            g.SetClip(new Rectangle(trough.X, trough.Y, width, trough.Height), CombineMode.Intersect);
            g.DrawImage(_skin.BarFill, trough);
            g.Clip = previous;
            previous.Dispose();
        }

        /// <summary>
        /// The four fonts are created in the constructor and released here, with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (Font font in new[] { _labelFont, _valueFont, _noticeFont, _buttonFont })
                {
                    if (font != null) font.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Holds the marker file name, its exact expected contents and the folder name that requires
    /// the marker.
    /// </summary>
    internal static class PrivateAdminCanary
    {
        internal const string MarkerName = "PRIVATE-ADMIN-CANARY-NO-PUBLIC-UPDATE";
        internal const string MarkerContents = "dorvedor-mode3-private-admin-canary-no-public-update-v1\n";
        internal const string CanaryDirectoryName = "Talvetix-Private-Canary";

        /// <summary>
        /// Returns false when neither the folder nor any entry matches the names. It returns true
        /// only when one exactly spelled marker file holds exactly the expected bytes, and throws
        /// LauncherException in every mixed or malformed case.
        /// </summary>
        internal static bool IsPresent(string root)
        {
            // The folder's own name decides whether the marker is mandatory.
            string directoryName = new DirectoryInfo(root).Name;
            bool canaryDirectory = string.Equals(directoryName, CanaryDirectoryName, StringComparison.OrdinalIgnoreCase);
            // A name that matches only when case is ignored is rejected rather than treated as
            // either a match or a non-match.
            if (canaryDirectory && !string.Equals(directoryName, CanaryDirectoryName, StringComparison.Ordinal))
            {
                throw new LauncherException("Private admin-canary directory spelling is not exact.");
            }

            // Entries are collected case-insensitively, so that wrongly cased markers are found
            // and rejected instead of being silently missed.
            List<string> markers = new List<string>();
            foreach (string entry in Directory.GetFileSystemEntries(root))
            {
                if (string.Equals(Path.GetFileName(entry), MarkerName, StringComparison.OrdinalIgnoreCase))
                {
                    markers.Add(entry);
                }
            }
            // Only the named folder requires the marker; any other root without one is simply not
            // a canary.
            if (markers.Count == 0)
            {
                if (canaryDirectory)
                {
                    throw new LauncherException("Private admin-canary no-update marker is missing.");
                }
                return false;
            }
            // More than one match, which can happen in a case-sensitive folder, or a single match
            // with different casing, both fail.
            if (markers.Count != 1 || !string.Equals(Path.GetFileName(markers[0]), MarkerName, StringComparison.Ordinal))
            {
                throw new LauncherException("Private admin-canary marker spelling is not exact.");
            }
            string marker = markers[0];
            FileAttributes attributes = File.GetAttributes(marker);
            // Directories and reparse points such as symlinks are refused; only a plain file
            // counts.
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                throw new LauncherException("Private admin-canary marker must be a direct regular file.");
            }
            // The expected contents include their trailing newline, so the file must end with
            // exactly that newline.
            byte[] expected = System.Text.Encoding.ASCII.GetBytes(MarkerContents);
            byte[] actual = new byte[expected.Length];
            // FileShare.None keeps other writers out while the bytes are checked.
            using (FileStream stream = new FileStream(marker, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.SequentialScan))
            {
                // A length check first rejects any extra or missing bytes before the read.
                if (stream.Length != expected.Length)
                {
                    throw new LauncherException("Private admin-canary marker bytes are invalid.");
                }
                int total = 0;
                // Read can return fewer bytes than asked, so the loop keeps reading until the
                // buffer is full or the stream ends early.
                while (total != actual.Length)
                {
                    int read = stream.Read(actual, total, actual.Length - total);
                    if (read == 0)
                    {
                        throw new LauncherException("Private admin-canary marker bytes are truncated.");
                    }
                    total += read;
                }
            }
            // A byte-by-byte comparison; any mismatch fails.
            for (int i = 0; i < expected.Length; i++)
            {
                if (actual[i] != expected[i])
                {
                    throw new LauncherException("Private admin-canary marker bytes are invalid.");
                }
            }
            return true;
        }
    }
}
