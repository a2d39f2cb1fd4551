/*
 * Gives each test its own empty folder under the temp path, named with a fresh GUID so concurrent
 * runs get distinct folders.
 */
using System;
using System.IO;

namespace TorriTec.Launcher.Tests {
    /// <summary>A fresh folder under the temp path, deleted on Dispose.</summary>
    internal sealed class TempFolder : IDisposable {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ld-" + Guid.NewGuid().ToString("N"));
        public TempFolder() { Directory.CreateDirectory(Path); }
        public string File(string name) { return System.IO.Path.Combine(Path, name); }
        /// <summary>
        /// A delete failing with an IOException, such as on a still-open file, is swallowed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }
}
