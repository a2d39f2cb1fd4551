using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace TorriTec.Launcher {
    /// <summary>
    /// "--macro-preview SETTINGS OUTPUT.png [LANGUAGE]": the macro editor on SETTINGS, shown without
    /// taking focus and drawn into OUTPUT.png.
    /// </summary>
    internal static class MacroPreviewProgram {
        public static int Run(string[] args) {
            if (args.Length < 2) {
                Console.Error.WriteLine("usage: LaunchDorvedor.exe --macro-preview SETTINGS OUTPUT.png [LANGUAGE]");
                return 1;
            }
            try {
                using (MacroEditorForm editor = new MacroEditorForm(args[0], false, args.Length > 2 ? args[2] : "en")) {
                    editor.SnapshotRendering = true;
                    editor.StartPosition = FormStartPosition.Manual;
                    editor.Show();
                    editor.Refresh();
                    Application.DoEvents();
                    // The window is copied off the screen: Mono's DrawToBitmap leaves out child controls.
                    using (Bitmap image = new Bitmap(editor.ClientSize.Width, editor.ClientSize.Height))
                    using (Graphics graphics = Graphics.FromImage(image)) {
                        graphics.CopyFromScreen(editor.PointToScreen(Point.Empty), Point.Empty, image.Size);
                        image.Save(args[1], ImageFormat.Png);
                    }
                    editor.Hide();
                }
                return 0;
            } catch (Exception ex) {
                Console.Error.WriteLine("macro preview failed: " + ex.Message);
                return 1;
            }
        }
    }
}
