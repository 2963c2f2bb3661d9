using System;
using System.Collections.Generic;
using System.IO;

namespace Vwp19Control
{
    /// <summary>Tiny settings file.</summary>
    public sealed class Settings
    {
        private readonly string path;
        /// <summary>
        /// Key lookup ignores case.
        /// </summary>
        private readonly Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Set when the file is there but could not be read: it is then never rewritten.</summary>
        private bool unread;

        public Settings()
        {
            // Stored under the OS configuration location:
            //   Windows    %APPDATA%\CALVODEX\VWP19 Control
            //   Linux/macOS    ~/.config/CALVODEX/VWP19 Control
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            string dir = Path.Combine(root, "CALVODEX", "VWP19 Control");
            path = Path.Combine(dir, "settings.ini");

            // Runs before reading, so a moved file is loaded.
            MoveFromOldFolder(root, dir);
            try
            {
                if (!File.Exists(path)) return;
                foreach (var line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    // Splits at the first '=', so values may contain '='. Lines without a key are
                    // skipped. The value is kept untrimmed, and for a duplicate key the last line
                    // wins.
                    if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
                }
            }
            catch { unread = true; }
        }

        private void MoveFromOldFolder(string root, string dir)
        {
            // The old folder was named "CALVODEX\VWP19 Control".
            // Only moved on non-Windows: on Windows that name is the same path, so
            // there is nothing to move.
            if (Path.DirectorySeparatorChar == '\\') return;
            try
            {
                string old = Path.Combine(root, "CALVODEX\\VWP19 Control");
                string oldPath = Path.Combine(old, "settings.ini");
                // An existing file is never overwritten.
                if (File.Exists(path) || !File.Exists(oldPath)) return;
                Directory.CreateDirectory(dir);
                File.Move(oldPath, path);
                // The old folder is removed only when it is empty.
                if (Directory.GetFileSystemEntries(old).Length == 0) Directory.Delete(old);
            }
            catch { }
        }

        public string Get(string key, string fallback) =>
            values.TryGetValue(key, out var v) ? v : fallback;

        public int GetInt(string key, int fallback) =>
            int.TryParse(Get(key, ""), out var v) ? v : fallback;

        public void Set(string key, string value)
        {
            // Line breaks are replaced so a value cannot split into extra lines on reload.
            values[key] = (value ?? "").Replace("\r", " ").Replace("\n", " ");
            // Every Set rewrites the whole file, unless it could not be read.
            Save();
        }

        private void Save()
        {
            // Writing would replace every stored value with this run's few.
            if (unread) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var lines = new List<string>();
                foreach (var kv in values) lines.Add(kv.Key + "=" + kv.Value);
                lines.Sort(StringComparer.OrdinalIgnoreCase);
                File.WriteAllLines(path, lines.ToArray());
            }
            catch { }
        }
    }
}
