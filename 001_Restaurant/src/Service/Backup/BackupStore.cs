/*
 * Keeps backup settings as an indented JSON file and a history log as one JSON object per line,
 * both in one folder. One lock serializes reads and writes from this instance. Settings pass
 * through Normalize on both load and save, which rejects bad values and returns a fresh, trimmed
 * copy. Appending to the history may cut the log in half once it grows large.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Restaurant.Contracts;

namespace Restaurant.Service.Backup
{
    /// <summary>settings + history files in the 3.1 backup folder.</summary>
    public sealed class BackupStore
    {
        /// <summary>
        /// One lock guards both files, so a history trim cannot run while settings are being
        /// written.
        /// </summary>
        private readonly object _sync = new();

        public string Folder { get; }
        public string SettingsFile => Path.Combine(Folder, "backup-settings.json");
        public string HistoryFile  => Path.Combine(Folder, "backup-history.jsonl");

        public BackupStore(string folder) { Folder = folder; }

        /// <summary>
        /// A missing file, bad JSON or values that Normalize rejects all fall through the catch,
        /// and defaults are returned.
        /// </summary>
        public BackupSettings LoadSettings()
        {
            lock (_sync)
            {
                try
                {
                    if (File.Exists(SettingsFile))
                        return Normalize(JsonSerializer.Deserialize<BackupSettings>(File.ReadAllText(SettingsFile))
                                         ?? new BackupSettings());
                }
                catch { /* corrupt settings ⇒ defaults */ }
                return new BackupSettings();
            }
        }

        public BackupSettings SaveSettings(BackupSettings settings)
        {
            // Normalize runs before the lock, so invalid input throws before anything touches the
            // disk.
            var s = Normalize(settings);
            lock (_sync)
            {
                Directory.CreateDirectory(Folder);
                // Writing to a .tmp file and then moving it over the target means a crash
                // mid-write leaves the old settings intact.
                var tmp = SettingsFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
                File.Move(tmp, SettingsFile, overwrite: true);
            }
            return s;
        }

        /// <summary>Same input ⇒ same output. No behaviour depends on the time of day.</summary>
        public static BackupSettings Normalize(BackupSettings s)
        {
            // "23:30" parses to 23h30m and is written back as "23:30". Anything unparsable, or a
            // value of a full day or more, throws.
            if (!TimeSpan.TryParseExact(s.DailyTime ?? "", "hh\\:mm", null, out var t) || t >= TimeSpan.FromDays(1))
                throw new InvalidOperationException("Enter the automatic backup time as HH:MM, for example 23:30.");
            // The bounds are inclusive: 3 and 365 pass, while 2 or 366 throw.
            if (s.KeepAutomatic < 3 || s.KeepAutomatic > 365)
                throw new InvalidOperationException("Keep between 3 and 365 automatic backups.");
            // Only these four values are carried into the returned copy, and SecondFolder becomes
            // "" when it is null.
            return new BackupSettings
            {
                AutoEnabled = s.AutoEnabled,
                DailyTime = t.ToString("hh\\:mm"),
                KeepAutomatic = s.KeepAutomatic,
                SecondFolder = (s.SecondFolder ?? "").Trim(),
            };
        }

        public void Append(BackupHistoryItem item)
        {
            lock (_sync)
            {
                Directory.CreateDirectory(Folder);
                // Each entry is compact JSON on its own line, because ReadHistory parses the file
                // line by line.
                File.AppendAllText(HistoryFile, JsonSerializer.Serialize(item, JsonLine) + Environment.NewLine);
                TrimIfLarge();
            }
        }

        /// <summary>Newest first.</summary>
        public List<BackupHistoryItem> ReadHistory(int max = 500)
        {
            lock (_sync)
            {
                var all = new List<BackupHistoryItem>();
                if (!File.Exists(HistoryFile)) return all;
                foreach (var line in File.ReadAllLines(HistoryFile))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        var row = JsonSerializer.Deserialize<BackupHistoryItem>(line);
                        if (row != null) all.Add(row);
                    }
                    catch { /* skip malformed lines */ }
                }
                // The file is oldest first. With 700 entries and max 500, reversing and then
                // taking gives the newest 500.
                all.Reverse();
                return all.Take(max).ToList();
            }
        }

        private void TrimIfLarge()
        {
            var fi = new FileInfo(HistoryFile);
            // Trimming starts at 2,000,000 bytes.
            if (!fi.Exists || fi.Length < 2_000_000) return;          // only when it is really big
            var lines = File.ReadAllLines(HistoryFile);
            // With 10,001 lines, Skip(5000) keeps the newest 5,001.
            var keep = lines.Skip(lines.Length / 2).ToArray();       // keep the newer half
            File.WriteAllLines(HistoryFile + ".tmp", keep);
            File.Move(HistoryFile + ".tmp", HistoryFile, overwrite: true);
        }

        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
        private static readonly JsonSerializerOptions JsonLine = new() { WriteIndented = false };
    }
}
