/*
 * Edits a profile of macro slots that is loaded from the settings path and written back there. The
 * window has a slot list on the left and, on the right, a name box, a trigger and mode pair, a
 * step grid and the toolbars. `selected` is the index of the slot shown in the editor.
 * `DisplaySlot` copies that slot into the controls, and `CaptureSlot` parses the controls back
 * into it; every slot switch and every save runs `CaptureSlot` first. The `loading` flag mutes
 * change tracking while code fills the controls. `dirty` records unsaved edits and drives the save
 * prompt on close. `SaveProfile` captures, validates, stores and then raises `ProfileSaved`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace TorriTec.Launcher {
    /// <summary>
    /// The form edits `Profile` in place. Edits to the shown slot live only in the controls until
    /// `CaptureSlot` writes them back, so every path that reads the profile for storage captures
    /// first.
    /// </summary>
    public sealed class MacroEditorForm : Form {
        private readonly string settingsPath;
        private readonly bool allowMouse;
        private readonly MacroText strings;
        /// <summary>
        /// Set while `RefreshSlotNames` and `DisplaySlot` fill controls, so the events those
        /// assignments raise neither mark the form dirty nor start a slot switch.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Set by edits, imports and presets, and cleared only after a successful save or by
        /// `TestDiscardChanges`; `ConfirmClose` prompts only while it is true.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Index into `Profile.Slots` of the slot shown in the editor. It starts at 0 and the
        /// constructor ends with `DisplaySlot`, which indexes `Profile.Slots[0]` directly, so the
        /// loaded profile needs at least one slot.
        /// </summary>
        private int selected;
        /// <summary>
        /// Backing delegate for `ProfileSaved`; `SaveProfile` invokes it after the profile has been
        /// stored.
        /// </summary>
        private Action<MacroProfile> profileSaved;
        public MacroProfile Profile { get; private set; }
        /// <summary>
        /// Both accessors use a compare-exchange loop. Each reads the current delegate, builds the
        /// combined or reduced one, and swaps it in only if the field still holds what was read;
        /// otherwise it retries with the newer value, so concurrent subscribers never overwrite
        /// each other's handlers.
        /// </summary>
        public event Action<MacroProfile> ProfileSaved {
            add {
                Action<MacroProfile> current = profileSaved;
                Action<MacroProfile> observed;
                do {
                    observed = current;
                    Action<MacroProfile> updated = (Action<MacroProfile>)Delegate.Combine(observed, value);
                    current = System.Threading.Interlocked.CompareExchange(ref profileSaved, updated, observed);
                } while (current != observed);
            }
            remove {
                Action<MacroProfile> current = profileSaved;
                Action<MacroProfile> observed;
                do {
                    observed = current;
                    Action<MacroProfile> updated = (Action<MacroProfile>)Delegate.Remove(observed, value);
                    current = System.Threading.Interlocked.CompareExchange(ref profileSaved, updated, observed);
                } while (current != observed);
            }
        }

        /// <summary>
        /// When true, the form is shown without taking activation and answers message 0x21 itself
        /// (see `WndProc`).
        /// </summary>
        internal bool SnapshotRendering { get; set; }

        protected override bool ShowWithoutActivation { get { return SnapshotRendering; } }

        /// <summary>
        /// Only while `SnapshotRendering` is on, message 0x21 gets result 3 and never reaches the
        /// base handler; every other message is handled normally.
        /// </summary>
        protected override void WndProc(ref Message message) {
            if (SnapshotRendering && message.Msg == 0x21) { message.Result = new IntPtr(3); return; }
            base.WndProc(ref message);
        }
        /// <summary>
        /// Palette shared by the form and its nested controls. Some colors come from `MacroSkin`
        /// and the rest are fixed RGB values.
        /// </summary>
        private static readonly Color Ink = MacroSkin.Ink;
        private static readonly Color Surface = Color.FromArgb(23, 22, 20);
        private static readonly Color Raised = Color.FromArgb(38, 37, 32);
        private static readonly Color Edge = Color.FromArgb(79, 76, 65);
        private static readonly Color Gold = MacroSkin.Gold;
        private static readonly Color Bone = MacroSkin.Body;
        private static readonly Color Muted = Color.FromArgb(158, 158, 146);
        private static readonly Color ErrorText = Color.FromArgb(240, 146, 126);
        private static readonly Color SuccessText = Color.FromArgb(174, 201, 137);
        /// <summary>
        /// Draws a downward triangle centred in `bounds`, with a half-width of a seventh of the
        /// height but at least 3 px. For a 29 px box, half is 4: the base runs from x-4 to x+4 at
        /// y-2 and the tip sits at y+2. Combos pass `background` true to cover their own arrow area
        /// first; grid cells pass false.
        /// </summary>
        private static void DrawArrow(Graphics graphics, Rectangle bounds, bool background) {
            if (background) using (SolidBrush brush = new SolidBrush(Raised)) graphics.FillRectangle(brush, bounds);
            int x = bounds.Left + bounds.Width / 2;
            int y = bounds.Top + bounds.Height / 2;
            int half = Math.Max(3, bounds.Height / 7);
            using (SolidBrush brush = new SolidBrush(Gold))
                graphics.FillPolygon(brush, new[] { new Point(x - half, y - 2), new Point(x + half, y - 2), new Point(x, y + half - 2) });
        }
        /// <summary>
        /// Every font this form creates is added here so that `Dispose` can release it.
        /// </summary>
        private readonly List<Font> themeFonts = new List<Font>();
        private readonly ListBox slots = new ListBox();
        private readonly TextBox slotName = new TextBox();
        private readonly ComboBox trigger = new EditorCombo();
        private readonly ComboBox mode = new EditorCombo();
        private readonly ComboBox addKey = new EditorCombo();
        /// <summary>
        /// The grid has three columns read by index everywhere: 0 action value, 1 key or mouse code
        /// text, 2 delay in milliseconds.
        /// </summary>
        private readonly DataGridView steps = new DataGridView();
        /// <summary>
        /// Status line whose color tells the state: Gold for unsaved, imported or preset,
        /// `SuccessText` after a save, `ErrorText` for failures.
        /// </summary>
        private readonly Label feedback = new Label();

        /// <summary>
        /// Lets the base combo paint first and then paints over it for messages 0xf, 791 and 792.
        /// It covers a square as wide as the control is high at the right edge with `DrawArrow` and
        /// adds a one-pixel frame, Gold while focused and `Edge` otherwise. Controls under 2 px in
        /// either direction are skipped.
        /// </summary>
        private sealed class EditorCombo : ComboBox {
            protected override void WndProc(ref Message message) {
                base.WndProc(ref message);
                if (message.Msg != 0xf && message.Msg != 791 && message.Msg != 792) {
                    return;
                }
                if (Width < 2 || Height < 2) return;
                // For 0xf it draws through the control's own window handle; for the other two it
                // draws on the device context passed in `WParam`.
                using (Graphics graphics = message.Msg == 0xf
                    ? Graphics.FromHwnd(Handle) : Graphics.FromHdc(message.WParam)) {
                    DrawArrow(graphics,
                        new Rectangle(Width - Height, 0, Height, Height), true);
                    using (Pen frame = new Pen(Focused ? Gold : Edge))
                        graphics.DrawRectangle(frame, 0, 0, Width - 1, Height - 1);
                }
            }
        }

        /// <summary>
        /// Panel with a nine-slice `frame.png` border and a centred caption. The top padding of 37
        /// keeps docked children below the 35 px band that the slice margins reserve for the
        /// caption.
        /// </summary>
        private sealed class EditorFrame : Panel {
            internal EditorFrame(string caption) {
                Text = caption; BackColor = Ink;
                Padding = new Padding(11, 37, 11, 11);
                DoubleBuffered = true;
            }
            protected override void OnPaint(PaintEventArgs e) {
                base.OnPaint(e);
                MacroSkin.Slice(e.Graphics, "frame.png",
                    ClientRectangle, new Padding(8, 35, 8, 8));
                // Caption band height is 27 px scaled by vertical DPI, but never below the font
                // height plus 4; at 144 DPI that gives 40.
                int height = Math.Max(Font.Height + 4,
                    (int)(27f * e.Graphics.DpiY / 96f));
                // A fresh caption font is created and disposed on every paint.
                using (Font caption = MacroSkin.Font(9f)) {
                    MacroSkin.Text(e.Graphics, Text, caption,
                        new Rectangle(12, 2, Math.Max(1, Width - 24), height),
                        MacroSkin.Title,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                        TextFormatFlags.VerticalCenter);
                }
            }
        }

        /// <summary>
        /// Throws `ArgumentException` with a localized message when `settingsPath` is null or
        /// empty. The profile is loaded before any control is built, because the closing
        /// `RefreshSlotNames` and `DisplaySlot` read it.
        /// </summary>
        public MacroEditorForm(string settingsPath, bool allowMouse = false, string languageCode = "en") {
            strings = new MacroText(languageCode);
            if (string.IsNullOrEmpty(settingsPath))
                throw new ArgumentException(strings["settingsRequired"], "settingsPath");
            this.settingsPath = settingsPath; this.allowMouse = allowMouse;
            Profile = MacroStore.Load(settingsPath);
            // The form font is registered in `themeFonts` so it is disposed with the form.
            Text = strings["title"]; AutoScaleDimensions = new SizeF(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Tahoma", 9F);
            themeFonts.Add(Font);
            Icon = MacroSkin.WindowIcon;
            BackColor = Ink; ForeColor = Bone; DoubleBuffered = true; ClientSize = new Size(900, 570); MinimumSize = new Size(820, 570);
            StartPosition = FormStartPosition.CenterParent;

            // Root grid with a 186 px slot column and a filling editor column; its rows are the
            // auto-sized header, the filling body and the auto-sized footer.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 12), ColumnCount = 2, RowCount = 3 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 186)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);
            TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 2, Margin = new Padding(3, 2, 3, 12) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56f)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            PictureBox mark = new PictureBox { Image = MacroSkin.Art("icon.png"), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(46, 46), Margin = new Padding(0, 1, 10, 0) };
            header.Controls.Add(mark, 0, 0); header.SetRowSpan(mark, 2);
            header.Controls.Add(new Label { Text = strings["macros"], AutoSize = true, ForeColor = MacroSkin.Title, Font = ThemeFont(18), Margin = new Padding(0, 0, 0, 4) }, 1, 0);
            Label instruction = new Label { Dock = DockStyle.Fill,
                Text = strings["instruction"],
                AutoSize = true, ForeColor = Muted, Margin = Padding.Empty };
            header.Controls.Add(instruction, 1, 1);
            root.Controls.Add(header, 0, 0); root.SetColumnSpan(header, 2);

            EditorFrame left = new EditorFrame(strings["slots"]) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0) };
            slots.Dock = DockStyle.Fill;
            // Slot items are owner-drawn by `DrawSlot`. The 76 px height is only a starting value:
            // it is recomputed on `FontChanged` and again in `OnShown`.
            slots.IntegralHeight = false; slots.BorderStyle = BorderStyle.None; slots.BackColor = Surface; slots.ForeColor = Bone; slots.DrawMode = DrawMode.OwnerDrawFixed; slots.ItemHeight = 76; slots.DrawItem += DrawSlot;
            // Four font lines plus 8; a 15 px font gives 68.
            slots.FontChanged += delegate { slots.ItemHeight = slots.Font.Height * 4 + 8; };
            left.Controls.Add(slots);
            left.Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 92, ForeColor = Muted, Padding = new Padding(3, 10, 3, 0), Text = strings["inGame"] });
            root.Controls.Add(left, 0, 1);
            EditorFrame right = new EditorFrame(strings["settings"]) { Dock = DockStyle.Fill, Margin = Padding.Empty };
            TableLayoutPanel editor = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
            editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            editor.RowStyles.Add(new RowStyle(SizeType.AutoSize)); editor.RowStyles.Add(new RowStyle(SizeType.AutoSize)); editor.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.Controls.Add(editor);
            root.Controls.Add(right, 1, 1);
            FlowLayoutPanel identity = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            identity.Controls.Add(new Label { Text = strings["name"], AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            slotName.Width = 264; slotName.BackColor = Ink; slotName.ForeColor = Bone; slotName.BorderStyle = BorderStyle.FixedSingle;
            slotName.TextChanged += delegate { Changed(); };
            identity.Controls.Add(slotName); editor.Controls.Add(identity, 0, 0);
            FlowLayoutPanel options = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            options.Controls.Add(new Label { Text = strings["trigger"], AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            trigger.DropDownStyle = ComboBoxStyle.DropDownList; trigger.Width = 130; StyleCombo(trigger);
            // Item 0 means no trigger and carries 0. The other items carry virtual-key codes,
            // while `addKey` below carries scan codes.
            trigger.Items.Add(new KeyChoice(strings["unassigned"], 0));
            foreach (MacroKey key in MacroKeys.All) trigger.Items.Add(new KeyChoice(strings.KeyName(key), key.VirtualKey));
            trigger.SelectedIndexChanged += delegate { Changed(); }; options.Controls.Add(trigger);
            options.Controls.Add(new Label { Text = strings["mode"], AutoSize = true, Padding = new Padding(8, 6, 0, 0) });
            mode.DropDownStyle = ComboBoxStyle.DropDownList; mode.Width = 224; StyleCombo(mode);
            mode.Items.Add(new KeyChoice(strings["once"], 0)); mode.Items.Add(new KeyChoice(strings["hold"], 1)); mode.Items.Add(new KeyChoice(strings["repeat"], 2));
            mode.SelectedIndexChanged += delegate { Changed(); }; options.Controls.Add(mode); editor.Controls.Add(options, 0, 1);
            steps.Dock = DockStyle.Fill; steps.AllowUserToAddRows = false; steps.AllowUserToDeleteRows = false; steps.RowHeadersVisible = false;
            steps.SelectionMode = DataGridViewSelectionMode.FullRowSelect; steps.MultiSelect = false; steps.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            steps.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            steps.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            // The rows get their height from MinimumHeight, not from vertical cell padding: Mono
            // draws no text in a cell with vertical padding.
            steps.DefaultCellStyle.Padding = new Padding(2, 0, 2, 0); steps.RowTemplate.MinimumHeight = Font.Height + 8;
            steps.BackgroundColor = Ink; steps.BorderStyle = BorderStyle.None; steps.GridColor = Color.FromArgb(57, 52, 43);
            steps.EnableHeadersVisualStyles = false; steps.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            steps.ColumnHeadersDefaultCellStyle.BackColor = Raised; steps.ColumnHeadersDefaultCellStyle.ForeColor = Gold;
            steps.ColumnHeadersDefaultCellStyle.SelectionBackColor = Raised; steps.ColumnHeadersDefaultCellStyle.SelectionForeColor = Gold;
            steps.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 5, 6, 5);
            steps.DefaultCellStyle.BackColor = Ink; steps.DefaultCellStyle.ForeColor = Bone;
            steps.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(25, 24, 21);
            steps.DefaultCellStyle.SelectionBackColor = Color.FromArgb(58, 57, 46); steps.DefaultCellStyle.SelectionForeColor = Color.FromArgb(255, 249, 221);
            steps.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            steps.CellPainting += delegate(object sender, DataGridViewCellPaintingEventArgs e) {
                // Only data cells of the action column are drawn by hand, as the display name of the
                // cell's action plus a dropdown arrow. Header cells and other columns paint normally.
                if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
                // Paints background and selection but leaves out border and content foreground, so
                // the hand-drawn name and arrow replace the default combo text.
                e.Paint(e.ClipBounds, e.PaintParts & ~(DataGridViewPaintParts.Border | DataGridViewPaintParts.ContentForeground));
                bool selectedRow = (e.State & DataGridViewElementStates.Selected) != 0;
                // Text is inset 7 px horizontally and 2 px vertically, then narrowed by the cell
                // height so it never runs under the square arrow area at the right.
                Rectangle text = Rectangle.Inflate(e.CellBounds, -7, -2); text.Width -= e.CellBounds.Height;
                // The name is looked up in the column's items: Mono gives FormattedValue as the raw value.
                string shown = Convert.ToString(e.FormattedValue);
                // When no `StepAction` value matches the cell value, the formatted value found
                // above is shown instead.
                foreach (StepAction action in (StepAction[])((DataGridViewComboBoxColumn)steps.Columns[0]).DataSource) if (action.Value.Equals(e.Value)) shown = action.Name;
                TextRenderer.DrawText(e.Graphics, shown, e.CellStyle.Font, text, selectedRow ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                DrawArrow(e.Graphics, new Rectangle(e.CellBounds.Right - e.CellBounds.Height, e.CellBounds.Y, e.CellBounds.Height, e.CellBounds.Height), false);
                e.Handled = true;
            };
            // Grid editors take the dark colors; combo editors also get owner-draw items through
            // `StyleCombo`.
            steps.EditingControlShowing += delegate(object sender, DataGridViewEditingControlShowingEventArgs e) {
                e.Control.BackColor = Ink; e.Control.ForeColor = Bone;
                ComboBox combo = e.Control as ComboBox; if (combo != null) StyleCombo(combo);
            };
            // With no rows, a word-wrapped placeholder is centred in the area below the column
            // headers, inset 16 px at the sides and 12 px at top and bottom.
            steps.Paint += delegate(object sender, PaintEventArgs e) {
                if (steps.Rows.Count != 0) return;
                Rectangle message = new Rectangle(16, steps.ColumnHeadersHeight + 12, Math.Max(1, steps.Width - 32), Math.Max(1, steps.Height - steps.ColumnHeadersHeight - 24));
                TextRenderer.DrawText(e.Graphics, strings["emptySteps"], Font,
                    message, Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            };
            // Cells store the `Value` strings (`keyDown`, `keyUp`, `mouseDown`, `mouseUp`,
            // `delay`), which `CaptureSlot`, `CodeText` and the cell painter compare against;
            // `Name` is only the localized display text.
            steps.Columns.Add(new DataGridViewComboBoxColumn {
                Name = "action", HeaderText = strings["action"], DisplayMember = "Name", ValueMember = "Value",
                DataSource = new[] { new StepAction(strings["keyDown"], "keyDown"), new StepAction(strings["keyUp"], "keyUp"),
                    new StepAction(strings["mouseDown"], "mouseDown"), new StepAction(strings["mouseUp"], "mouseUp"), new StepAction(strings["delay"], "delay") }
            });
            // The code column header names mouse input only when `allowMouse` is set.
            steps.Columns.Add("code", strings[allowMouse ? "keyMouse" : "key"]);
            steps.Columns.Add("delay", strings["delayMs"]);
            ((DataGridViewComboBoxColumn)steps.Columns[0]).FlatStyle = FlatStyle.Flat;
            // These starting fill weights 45/30/25 are replaced with 50/25/25 in `OnShown`.
            steps.Columns[0].FillWeight = 45; steps.Columns[0].MinimumWidth = 220;
            steps.Columns[1].FillWeight = 30; steps.Columns[1].MinimumWidth = 100;
            steps.Columns[2].FillWeight = 25; steps.Columns[2].MinimumWidth = 105;
            steps.Columns[0].ToolTipText = strings["pairedKeys"];
            editor.Controls.Add(steps, 0, 2);
            TableLayoutPanel toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 2 };
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            toolbar.RowStyles.Add(new RowStyle(SizeType.AutoSize)); toolbar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            FlowLayoutPanel management = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            toolbar.Controls.Add(actions, 0, 0); toolbar.Controls.Add(management, 0, 1);
            editor.Controls.Add(toolbar, 0, 3);
            addKey.DropDownStyle = ComboBoxStyle.DropDownList; addKey.Width = 110; StyleCombo(addKey);
            // `addKey` items carry scan codes, the form `AddPress` and `CodeText` work with.
            foreach (MacroKey key in MacroKeys.All) addKey.Items.Add(new KeyChoice(strings.KeyName(key), key.ScanCode));
            if (addKey.Items.Count > 0) addKey.SelectedIndex = 0; actions.Controls.Add(addKey);
            AddButton(actions, strings["addKey"], delegate { AddPress(((KeyChoice)addKey.SelectedItem).Value, false); });
            if (allowMouse) AddButton(actions, strings["addMouse"], delegate { AddPress(1, true); });
            // The new delay row defaults to 400 ms. `dirty` is set directly rather than through
            // `Changed`, so the feedback text stays as it was.
            AddButton(actions, strings["addDelay"], delegate { steps.Rows.Add("delay", "", "400"); dirty = true; });
            // Removes the current row, if there is one.
            AddButton(actions, strings["delete"], delegate { if (steps.CurrentRow != null) { steps.Rows.RemoveAt(steps.CurrentRow.Index); dirty = true; } });
            // The arrow buttons move the current row one place; `AddButton` gives them fixed sizes
            // and accessible names.
            AddButton(actions, "↑", delegate { MoveSelected(-1); });
            AddButton(actions, "↓", delegate { MoveSelected(1); });
            // The dialog title shows the 1-based slot number. The import runs inside `TryAction`,
            // so a failing file leaves the slot untouched and shows the error in the feedback
            // line.
            AddButton(management, strings["import"], delegate {
                using (OpenFileDialog dialog = new OpenFileDialog { Title = string.Format(CultureInfo.InvariantCulture, strings["importTitle"], selected + 1),
                    Filter = strings["importFilter"], CheckFileExists = true })
                    if (dialog.ShowDialog(this) == DialogResult.OK) TryAction(delegate { ImportSlot(dialog.FileName); });
            });
            AddButton(management, strings["formats"], delegate { MessageBox.Show(this, strings["formatsInfo"], strings["formatsTitle"], MessageBoxButtons.OK, MessageBoxIcon.Information); });
            // Replaces the shown slot with the preset; any exception goes to the feedback line.
            AddButton(management, strings["preset"], delegate { TryAction(ApplyTargetAttackPreset); });

            TableLayoutPanel footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, AutoSize = true, Padding = new Padding(0, 14, 0, 0), Margin = Padding.Empty };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Margin = Padding.Empty };
            // Save goes through `TryAction`, so validation or parse errors show in the feedback
            // line instead of throwing.
            AddButton(buttons, strings["save"], delegate { TryAction(SaveProfile); }, true);
            AddButton(buttons, strings["close"], delegate { Close(); });
            feedback.AutoSize = true; feedback.Dock = DockStyle.Fill; feedback.TextAlign = ContentAlignment.MiddleLeft; feedback.ForeColor = Muted; feedback.Text = strings["appliesImmediately"]; feedback.Margin = new Padding(0, 3, 12, 3);
            footer.Controls.Add(feedback, 0, 0); footer.Controls.Add(buttons, 1, 0);
            root.Controls.Add(footer, 0, 2); root.SetColumnSpan(footer, 2);
            // Ignored while loading, with no selection, or when the same slot is picked again. The
            // current slot is captured before switching. If capture throws on a bad row, the list
            // selection is put back under `loading`, so this handler does not run again, and the
            // error is shown.
            slots.SelectedIndexChanged += delegate {
                if (loading || slots.SelectedIndex < 0 || slots.SelectedIndex == selected) return;
                // The requested index is kept first because `CaptureSlot` calls
                // `RefreshSlotNames`, which rebuilds the list and resets `SelectedIndex` to the
                // old slot.
                int requested = slots.SelectedIndex;
                try { CaptureSlot(); selected = requested; RefreshSlotNames(); DisplaySlot(); }
                catch (Exception ex) { loading = true; slots.SelectedIndex = selected; loading = false; ShowError(ex); }
            };
            // Any committed cell edit marks the form dirty and repaints the slot list.
            steps.CellValueChanged += delegate { Changed(); };
            // Bad cell values do not throw; the user is told to check the action instead.
            steps.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e) {
                e.ThrowException = false; feedback.ForeColor = ErrorText; feedback.Text = strings["checkAction"];
            };
            // The auto-sized panels and rows are switched to fixed heights, which the
            // `editor.Layout` handler below computes with `FlowHeight` for the current width.
            identity.AutoSize = options.AutoSize = actions.AutoSize = management.AutoSize = toolbar.AutoSize = false;
            editor.RowStyles[0].SizeType = editor.RowStyles[1].SizeType = SizeType.Absolute;
            editor.RowStyles[3].SizeType = SizeType.Absolute;
            toolbar.RowStyles[0].SizeType = toolbar.RowStyles[1].SizeType = SizeType.Absolute;
            // Setting row heights raises `Layout` again; this flag stops that nested run.
            bool fitting = false;
            editor.Layout += delegate {
                // Widths under 200 px are skipped, so no heights are computed before the editor
                // has a usable size.
                if (fitting || editor.ClientSize.Width < 200) return;
                fitting = true;
                try {
                    int width = editor.ClientSize.Width;
                    editor.RowStyles[0].Height = FlowHeight(identity, width);
                    editor.RowStyles[1].Height = FlowHeight(options, width);
                    // Both toolbar rows wrap inside the toolbar's width less its own horizontal
                    // margin.
                    int toolbarAvailable = width - toolbar.Margin.Horizontal;
                    int first = FlowHeight(actions, toolbarAvailable);
                    int second = FlowHeight(management, toolbarAvailable);
                    toolbar.RowStyles[0].Height = first;
                    toolbar.RowStyles[1].Height = second;
                    // The editor's last row holds both toolbar rows plus the toolbar's vertical
                    // margin.
                    editor.RowStyles[3].Height = first + second + toolbar.Margin.Vertical;
                } finally { fitting = false; }
            };
            FormClosing += ConfirmClose;
            // Shows slot 0, the starting value of `selected`.
            RefreshSlotNames(); DisplaySlot();
            AutoScaleDimensions = new SizeF(96F, 96F);
        }
        /// <summary>
        /// Primary buttons have a minimum width of 116 px and others 32 px. The arrow glyph buttons
        /// are fixed at 32×29 and get localized accessible names, since their visible text is only
        /// a glyph.
        /// </summary>
        private void AddButton(Control parent, string text, Action action, bool primary = false) {
            MacroButton button = new MacroButton { Text = text, Primary = primary, AutoSize = true, MinimumSize = new Size(primary ? 116 : 32, 29), Padding = new Padding(8, 2, 8, 2), Margin = new Padding(2, 3, 2, 3) };
            if (text == "↑" || text == "↓") {
                button.AutoSize = false; button.Size = new Size(32, 29);
                button.AccessibleName = strings[text == "↑" ? "moveUp" : "moveDown"];
            }
            button.Click += delegate { action(); };
            parent.Controls.Add(button);
        }
        /// <summary>
        /// Creates a theme font and registers it for disposal with the form.
        /// </summary>
        private Font ThemeFont(float size) {
            Font font = MacroSkin.Font(size); themeFonts.Add(font); return font;
        }
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Runs on every handle creation, so a recreated handle gets the dark caption again.
            MacroSkin.DarkCaption(Handle);
        }
        /// <summary>
        /// Predicts the height a wrapping `FlowLayoutPanel` needs at a given width by placing its
        /// controls row by row. For example, with a content width of 300 and three controls each
        /// 120 wide and 35 high including margins, the first two share a row, the third wraps, and
        /// the result is 70 plus the panel's vertical margin and padding.
        /// </summary>
        private static int FlowHeight(FlowLayoutPanel panel, int available) {
            int contentWidth = Math.Max(1, available - panel.Margin.Horizontal - panel.Padding.Horizontal);
            int x = 0, rowHeight = 0, total = panel.Margin.Vertical + panel.Padding.Vertical;
            foreach (Control control in panel.Controls) {
                // Auto-sized controls are measured by their preferred size, others by their
                // current size.
                Size size = control.AutoSize ? control.GetPreferredSize(Size.Empty) : control.Size;
                int width = size.Width + control.Margin.Horizontal;
                // The `x != 0` test lets a control wider than the row still take a row of its own
                // instead of adding an empty row before it.
                if (x != 0 && x + width > contentWidth) { total += rowHeight; x = 0; rowHeight = 0; }
                x += width;
                rowHeight = Math.Max(rowHeight, size.Height + control.Margin.Vertical);
            }
            return total + rowHeight;
        }
        /// <summary>
        /// Fonts are disposed only on an explicit dispose, after the base has released the controls
        /// that used them.
        /// </summary>
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            if (disposing) { foreach (Font font in themeFonts) font.Dispose(); themeFonts.Clear(); }
        }
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // Items become three font lines plus 12; a 15 px font gives 57.
            slots.ItemHeight = slots.Font.Height * 3 + 12;
            // Fill mode is turned off while the weights change to 50/25/25 and then turned back
            // on.
            steps.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            steps.Columns[0].FillWeight = 50; steps.Columns[1].FillWeight = 25; steps.Columns[2].FillWeight = 25;
            steps.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        }
        /// <summary>
        /// Removing `DrawChoice` before adding it keeps the handler from being attached twice when
        /// the same combo is styled again, as can happen each time the grid shows its editing
        /// control.
        /// </summary>
        private static void StyleCombo(ComboBox combo) {
            combo.FlatStyle = FlatStyle.Flat; combo.BackColor = Ink; combo.ForeColor = Bone;
            combo.DrawMode = DrawMode.OwnerDrawFixed; combo.ItemHeight = combo.Font.Height + 6;
            combo.DrawItem -= DrawChoice; combo.DrawItem += DrawChoice;
        }
        /// <summary>
        /// Index -1 (no item) draws nothing. Selected items are drawn on `Raised` with Gold text,
        /// others on `Ink` with `Bone`; `NoPrefix` keeps an ampersand literal.
        /// </summary>
        private static void DrawChoice(object sender, DrawItemEventArgs e) {
            if (e.Index < 0) return;
            ComboBox combo = (ComboBox)sender;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush fill = new SolidBrush(selected ? Raised : Ink)) e.Graphics.FillRectangle(fill, e.Bounds);
            Rectangle text = Rectangle.Inflate(e.Bounds, -5, 0);
            TextRenderer.DrawText(e.Graphics, combo.GetItemText(combo.Items[e.Index]), e.Font, text,
                selected ? Gold : Bone, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        }
        /// <summary>
        /// For the shown slot, the name, armed state and trigger come from the live controls, so
        /// the list reflects unsaved edits; `Changed` invalidates the list to trigger this. Other
        /// slots use their stored values.
        /// </summary>
        private void DrawSlot(object sender, DrawItemEventArgs e) {
            if (e.Index < 0 || e.Index >= Profile.Slots.Count) return;
            bool active = (e.State & DrawItemState.Selected) != 0;
            MacroSlot slot = Profile.Slots[e.Index];
            // A slot counts as armed when it has at least one step.
            bool armed = e.Index == selected ? steps.Rows.Count > 0 : slot.Steps.Count > 0;
            string name = e.Index == selected ? slotName.Text : slot.Name;
            KeyChoice chosen = trigger.SelectedItem as KeyChoice;
            int entered = e.Index == selected && chosen != null ? chosen.Value : slot.TriggerKey;
            MacroKey key = MacroKeys.FromVirtualKey(entered);
            // The key name is appended only when the slot is armed and `FromVirtualKey` returns a
            // key.
            string detail = strings[armed ? "ready" : "emptySlot"] + (key == null || !armed ? "" : "  ·  " + strings.KeyName(key));
            // Sizes scale from a 17 px base font: at 17 px, padding is 8 and the number column 29;
            // at 34 px they become 16 and 58.
            float scale = e.Font.Height / 17f;
            int padding = (int)(8f * scale), numberWidth = (int)(29f * scale);
            Rectangle bounds = new Rectangle(e.Bounds.X, e.Bounds.Y + 3, e.Bounds.Width - 1, e.Bounds.Height - 6);
            using (SolidBrush fill = new SolidBrush(Surface)) e.Graphics.FillRectangle(fill, e.Bounds);
            MacroSkin.Slice(e.Graphics, "slot.png", bounds, new Padding(5));
            if (active) {
                using (SolidBrush wash = new SolidBrush(Color.FromArgb(22, Gold))) e.Graphics.FillRectangle(wash, Rectangle.Inflate(bounds, -5, -5));
                using (Pen frame = new Pen(Gold)) e.Graphics.DrawRectangle(frame, Rectangle.Inflate(bounds, -3, -3));
            }
            TextRenderer.DrawText(e.Graphics, (e.Index + 1).ToString(CultureInfo.InvariantCulture), e.Font,
                new Rectangle(bounds.X + padding, bounds.Y, numberWidth, bounds.Height), active ? Gold : Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // Name and detail start after the number column with padding on both sides of it.
            int textLeft = bounds.X + numberWidth + padding * 2;
            Rectangle nameBounds = new Rectangle(textLeft, bounds.Y + padding, Math.Max(1, bounds.Right - textLeft - padding), e.Font.Height + padding);
            TextRenderer.DrawText(e.Graphics, name, e.Font, nameBounds,
                active ? Bone : Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            // The detail line sits one font height plus padding below the name line.
            nameBounds.Y += e.Font.Height + padding; nameBounds.Height = e.Font.Height + padding;
            TextRenderer.DrawText(e.Graphics, detail, e.Font, nameBounds,
                armed ? SuccessText : Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if ((e.State & DrawItemState.Focus) != 0)
                ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(bounds, -4, -4), Gold, Surface);
        }
        /// <summary>
        /// Ignored while `loading`. Otherwise it marks the form unsaved and repaints the slot list.
        /// </summary>
        private void Changed() { if (!loading) { dirty = true; feedback.ForeColor = Gold; feedback.Text = strings["unsaved"]; slots.Invalidate(); } }
        /// <summary>
        /// Rebuilds the items as "1. Name" and so on, then reselects `selected` under `loading` so
        /// the reselection does not start a slot switch.
        /// </summary>
        private void RefreshSlotNames() { loading = true; slots.Items.Clear(); for (int i = 0; i < Profile.Slots.Count; i++) slots.Items.Add((i + 1) + ". " + Profile.Slots[i].Name); slots.SelectedIndex = selected; loading = false; }
        /// <summary>
        /// The trigger falls back to item 0 when no item matches `TriggerKey`; if several match,
        /// the last one wins. Stored mode "hold" maps to item 1, "toggle" to item 2 (labelled
        /// repeat), and anything else to item 0. The delay column is filled only for delay rows.
        /// </summary>
        private void DisplaySlot() {
            loading = true; MacroSlot slot = Profile.Slots[selected]; slotName.Text = slot.Name; trigger.SelectedIndex = 0;
            for (int i = 0; i < trigger.Items.Count; i++) if (((KeyChoice)trigger.Items[i]).Value == slot.TriggerKey) trigger.SelectedIndex = i;
            mode.SelectedIndex = slot.Mode == "hold" ? 1 : slot.Mode == "toggle" ? 2 : 0; steps.Rows.Clear();
            foreach (MacroStep step in slot.Steps) steps.Rows.Add(step.Action, CodeText(step), step.Action == "delay" ? step.Milliseconds.ToString(CultureInfo.InvariantCulture) : "");
            loading = false;
        }
        /// <summary>
        /// Delay rows show nothing and mouse rows show their number. Key rows show the localized
        /// key name for their scan code, or the raw number when `FromScanCode` finds no key.
        /// </summary>
        private string CodeText(MacroStep step) {
            if (step.Action == "delay") return "";
            if (step.Action.StartsWith("mouse", StringComparison.Ordinal)) return step.Code.ToString(CultureInfo.InvariantCulture);
            MacroKey key = MacroKeys.FromScanCode(step.Code);
            return key == null ? step.Code.ToString(CultureInfo.InvariantCulture) : strings.KeyName(key);
        }
        /// <summary>
        /// `EndEdit` first commits a cell still being edited, so its text is parsed too. Every row
        /// is parsed into a new list before the slot is touched, so a bad row throws and leaves
        /// `Profile` unchanged.
        /// </summary>
        private void CaptureSlot() {
            steps.EndEdit(); List<MacroStep> captured = new List<MacroStep>();
            foreach (DataGridViewRow row in steps.Rows) {
                // `Convert.ToString` turns a null cell into an empty string, so `Trim` is safe on
                // blank cells.
                string action = Convert.ToString(row.Cells[0].Value), typed = Convert.ToString(row.Cells[1].Value).Trim();
                // A mouse row is rejected when mouse input is off.
                if (!allowMouse && action.StartsWith("mouse", StringComparison.Ordinal)) throw new InvalidOperationException(strings["mouseUnavailable"]);
                int code = 0, milliseconds = 0;
                // Delay rows need an integer in column 2 and keep `Code` at 0; other rows keep
                // `Milliseconds` at 0.
                if (action == "delay") { if (!int.TryParse(Convert.ToString(row.Cells[2].Value), out milliseconds)) throw new FormatException(strings["delayRequired"]); }
                else {
                    bool parsed = false;
                    // `keyDown` and `keyUp` accept either the localized key name or `key.Name`,
                    // ignoring case, and store the scan code; mouse actions need an integer.
                    if (action.StartsWith("key", StringComparison.Ordinal)) {
                        foreach (MacroKey key in MacroKeys.All) if (string.Equals(strings.KeyName(key), typed, StringComparison.OrdinalIgnoreCase) || string.Equals(key.Name, typed, StringComparison.OrdinalIgnoreCase)) { code = key.ScanCode; parsed = true; break; }
                    } else parsed = int.TryParse(typed, out code);
                    if (!parsed) throw new FormatException(strings["keyRequired"]);
                }
                captured.Add(new MacroStep { Action = action, Code = code, Milliseconds = milliseconds });
            }
            // The slot fields are replaced only after all rows have parsed; the name is stored
            // trimmed.
            MacroSlot slot = Profile.Slots[selected]; slot.Name = slotName.Text.Trim(); slot.TriggerKey = ((KeyChoice)trigger.SelectedItem).Value;
            // The reverse of the mapping in `DisplaySlot`: item 1 is stored as "hold", item 2 as
            // "toggle", and anything else as "once".
            slot.Mode = mode.SelectedIndex == 1 ? "hold" : mode.SelectedIndex == 2 ? "toggle" : "once"; slot.Steps = captured;
            // Refreshes the list so it shows the new name. This also resets the list selection to
            // `selected`, which the slot-switch handler takes into account.
            RefreshSlotNames();
        }
        /// <summary>
        /// Appends a full press as three rows: down, a 60 ms delay, then up. `AddPress(1, true)`
        /// adds mouseDown "1", delay 60, mouseUp "1"; keys are labelled with the localized name of
        /// their scan code.
        /// </summary>
        private void AddPress(int code, bool mouse) {
            if (mouse && !allowMouse) throw new InvalidOperationException(strings["mouseUnavailable"]);
            string label = mouse ? code.ToString(CultureInfo.InvariantCulture) : strings.KeyName(MacroKeys.FromScanCode(code));
            steps.Rows.Add(mouse ? "mouseDown" : "keyDown", label, ""); steps.Rows.Add("delay", "", "60");
            steps.Rows.Add(mouse ? "mouseUp" : "keyUp", label, "");
            dirty = true;
        }
        /// <summary>
        /// Commits any open edit, copies the three cell values, removes the row and reinserts it at
        /// the target, then makes it current so repeated clicks keep moving the same row. A move
        /// past either end does nothing; for example, row 0 with direction -1 gives -1 and returns.
        /// </summary>
        internal void MoveSelected(int direction) {
            if (steps.CurrentRow == null) return; steps.EndEdit(); int from = steps.CurrentRow.Index, to = from + direction;
            if (to < 0 || to >= steps.Rows.Count) return;
            object[] values = new object[3]; for (int i = 0; i < 3; i++) values[i] = steps.Rows[from].Cells[i].Value;
            steps.Rows.RemoveAt(from); steps.Rows.Insert(to, values); steps.CurrentCell = steps.Rows[to].Cells[0]; dirty = true;
        }
        /// <summary>
        /// Replaces the shown slot wholesale, without capturing its current edits. If the importer
        /// throws, `Profile` is left as it was.
        /// </summary>
        internal void ImportSlot(string path) {
            MacroSlot imported = MacroAmcImporter.Import(path);
            Profile.Slots[selected] = imported; RefreshSlotNames(); DisplaySlot(); dirty = true;
            feedback.ForeColor = Gold; feedback.Text = string.Format(CultureInfo.InvariantCulture, strings["imported"], selected + 1);
        }
        /// <summary>
        /// Captures the shown slot first, so the grid reaches `Profile`. Each slot is then enabled
        /// exactly when it has steps, and the profile is validated before anything is stored.
        /// `dirty` is cleared and subscribers are called only after the store returns.
        /// </summary>
        internal void SaveProfile() {
            CaptureSlot();
            foreach (MacroSlot slot in Profile.Slots) slot.Enabled = slot.Steps.Count > 0;
            MacroValidator.Validate(Profile); MacroStore.Save(settingsPath, Profile); dirty = false;
            feedback.ForeColor = SuccessText; feedback.Text = strings["saved"]; slots.Invalidate();
            // Subscribers receive the same `Profile` object this form keeps editing.
            if (profileSaved != null) profileSaved(Profile);
        }
        /// <summary>
        /// Builds the preset with whatever trigger the combo shows, including 0 for unassigned, and
        /// replaces the shown slot without capturing its current edits.
        /// </summary>
        internal void ApplyTargetAttackPreset() {
            int trigger = ((KeyChoice)this.trigger.SelectedItem).Value;
            MacroSlot slot = MacroPresets.TargetAttackRepeat(trigger, true);
            Profile.Slots[selected] = slot; RefreshSlotNames(); DisplaySlot(); dirty = true;
            feedback.ForeColor = Gold; feedback.Text = strings["presetApplied"];
        }
        private void ShowError(Exception ex) {
            // The validator's duration message is replaced with the localized duration text.
            // Every other message is shown unchanged.
            string message = ex is MacroValidationException && ex.Message.IndexOf(MacroValidator.DurationMessage, StringComparison.Ordinal) >= 0
                ? strings["durationLimit"] : ex.Message;
            // The generic operation heading and the specific message go on separate lines of the
            // feedback label.
            feedback.ForeColor = ErrorText; feedback.Text = strings["operationError"] + "\r\n" + message;
        }
        /// <summary>
        /// Runs an action and routes any exception to the feedback line instead of letting it
        /// escape the click handler.
        /// </summary>
        private void TryAction(Action action) { try { action(); } catch (Exception ex) { ShowError(ex); } }
        /// <summary>
        /// Prompts only when there are unsaved edits. Cancel keeps the form open, Yes saves and
        /// keeps the form open if the save fails, and No closes without saving.
        /// </summary>
        private void ConfirmClose(object sender, FormClosingEventArgs e) {
            if (!dirty) return; DialogResult answer;
            using (Form prompt = CreateSavePrompt()) answer = prompt.ShowDialog(this);
            if (answer == DialogResult.Cancel) { e.Cancel = true; return; }
            if (answer == DialogResult.Yes) {
                try { SaveProfile(); } catch (Exception ex) { ShowError(ex); e.Cancel = true; }
            }
        }

        /// <summary>
        /// Builds a modal prompt whose three buttons return Yes, No and Cancel; Enter selects Save
        /// and Escape selects Cancel. The caller owns the form and must dispose it, as
        /// `ConfirmClose` does with `using`.
        /// </summary>
        internal Form CreateSavePrompt() {
            Form prompt = new Form { Text = Text, Font = Font, BackColor = Ink, ForeColor = Bone,
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16) };
            TableLayoutPanel content = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                ColumnCount = 1, RowCount = 2 };
            content.Controls.Add(new Label { Text = strings["confirmClose"], AutoSize = true,
                Margin = new Padding(3, 3, 3, 12) });
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
                Dock = DockStyle.Fill };
            string[] labels = { strings["save"], strings["discard"], strings["cancel"] };
            DialogResult[] results = { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
            for (int i = 0; i < labels.Length; i++) {
                MacroButton button = new MacroButton { Text = labels[i], DialogResult = results[i],
                    Primary = i == 0, AutoSize = true, MinimumSize = new Size(100, 29),
                    Padding = new Padding(8, 2, 8, 2), Margin = new Padding(3) };
                buttons.Controls.Add(button);
                if (i == 0) prompt.AcceptButton = button;
                if (i == 2) prompt.CancelButton = button;
            }
            content.Controls.Add(buttons); prompt.Controls.Add(content);
            prompt.HandleCreated += delegate { MacroSkin.DarkCaption(prompt.Handle); };
            return prompt;
        }
        /// <summary>
        /// These test hooks drive the same controls and handlers a user would.
        /// </summary>
        internal void TestSetName(string name) { slotName.Text = name; }
        internal void TestAddPress(int scan) { AddPress(scan, false); }
        internal void TestSelectSlot(int index) { slots.SelectedIndex = index; }
        internal int TestSelectedSlot { get { return slots.SelectedIndex; } }
        internal void TestSelectRow(int index) { steps.CurrentCell = steps.Rows[index].Cells[0]; }
        /// <summary>
        /// Clears `dirty` so that closing skips the save prompt.
        /// </summary>
        internal void TestDiscardChanges() { dirty = false; }

        /// <summary>
        /// `ToString` returns `Name`, which is what the combos display. `Value` holds a virtual key
        /// in `trigger`, a scan code in `addKey` and a mode index in `mode`.
        /// </summary>
        private sealed class KeyChoice { internal readonly string Name; internal readonly int Value; internal KeyChoice(string name, int value) { Name = name; Value = value; } public override string ToString() { return Name; } }
        /// <summary>
        /// Public properties, because the grid's combo column binds `Name` and `Value` by name
        /// through `DisplayMember` and `ValueMember`.
        /// </summary>
        private sealed class StepAction { public string Name { get; private set; } public string Value { get; private set; } internal StepAction(string name, string value) { Name = name; Value = value; } }
    }
}
