using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Text.Json;

namespace TORRAVIO
{
    /// <summary>
    /// A theme is just a few colours plus a label and a flag saying whether it is
    /// light or dark. Our skins are made of the same pieces, so saving a set of
    /// pieces captures a whole design.
    /// <para>
    /// One file per theme, in ProgramData, with its picture beside it.
    /// </para>
    /// </summary>
    public static class CustomThemes
    {
        public const string Prefix = "Custom:";
        public const string Extension = ".rktheme";

        public static string Folder
        {
            get
            {
                // An empty value counts as not set, so the ProgramData folder is used.
                var over = Environment.GetEnvironmentVariable("RETAILKEY_THEMES_DIR");
                return !string.IsNullOrEmpty(over) ? over
                     : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    "TORRAVIO Restaurant", "Themes");
            }
        }

        /// <summary>
        /// The id goes into the path unchecked here; Find rejects ids with characters a file name
        /// cannot hold before calling this.
        /// </summary>
        public static string FilePath(string id) => Path.Combine(Folder, id + Extension);
        public static string PicturePath(string id) => Path.Combine(Folder, id + ".jpg");

        /// <summary>
        /// The prefix is matched without regard to case, but the id after it is kept exactly as
        /// given.
        /// </summary>
        public static bool IsCustomKey(string? key) =>
            key is not null && key.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

        public static string Key(CustomTheme t) => Prefix + t.Id;

        /// <summary>Every theme on disk, by name — one that will not read is skipped, not shown.</summary>
        public static List<CustomTheme> List()
        {
            // Any failure while listing ends the search, and the themes read up to that point are
            // still returned.
            var found = new List<CustomTheme>();
            try
            {
                if (Directory.Exists(Folder))
                    foreach (var file in Directory.GetFiles(Folder, "*" + Extension))
                    {
                        var t = Read(file);
                        // The id is the file name, so renaming a file cannot point a
                        // key at something else.
                        if (t is not null && t.Id == Path.GetFileNameWithoutExtension(file))
                            found.Add(t);
                    }
            }
            catch { }
            return [.. found.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)];
        }

        public static CustomTheme? Find(string? key)
        {
            if (key is null) return null;

            // A theme shared as a file is shown straight away, without being copied
            // into this till first.
            if (key.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) && File.Exists(key))
            {
                var shared = Read(key);
                if (shared?.Id is not null && shared.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) shared.Id = null;
                return shared;
            }

            if (!IsCustomKey(key)) return null;
            var id = key[Prefix.Length..];
            if (id.Length == 0 || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            var t = Read(FilePath(id));
            // The id always comes from the key, never from the file contents, so it matches the
            // file the theme was read from.
            if (t is not null) t.Id = id;
            return t;
        }

        public static CustomTheme? Read(string path)
        {
            try
            {
                var t = JsonSerializer.Deserialize<CustomTheme>(File.ReadAllText(path));
                // Validate may change the theme in place, so a theme that is returned has already
                // had its soft limits applied.
                return Validate(t, out _) ? t : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Checks a theme from any source — a file somebody sent over, or one
        /// typed in by hand — and fixes up the soft limits in place.
        /// </summary>
        public static bool Validate(CustomTheme? t, out string? problem)
        {
            problem = null;
            // Checks run in order and only the first problem found is reported.
            if (t is null || t.Format != "RetailKey Dine theme")
                problem = "This is not a RetailKey Dine theme file.";
            else if (t.Version > 1)
                problem = "This theme was made by a newer version of RetailKey Dine. Update this PC first.";
            else if (string.IsNullOrWhiteSpace(t.Name))
                problem = "The theme has no name.";
            else if (!Contrast.TryParse(t.Accent, out _))
                problem = "The accent colour is not valid.";
            else if (!Contrast.TryParse(t.Sidebar, out _))
                problem = "The sidebar colour is not valid.";

            if (problem is not null) return false;

            // These are soft limits: a bad value is replaced rather than rejecting the theme. For
            // example, a card opacity of 30 becomes 60 and one of 150 becomes 100.
            if (!ThemeManager.IsBuiltIn(t!.BasedOn)) t.BasedOn = "ModernLight";
            if (!CustomTheme.Backgrounds.Contains(t.Background)) t.Background = "None";
            t.CardOpacity = Math.Clamp(t.CardOpacity, 60, 100);
            if (t.FontSize != "Large") t.FontSize = "Normal";
            t.Name = t.Name.Trim();
            // Trimming happens before cutting, so a name with leading spaces keeps up to 40
            // visible characters.
            if (t.Name.Length > 40) t.Name = t.Name[..40];
            return true;
        }

        /// <summary>
        /// A copy of a skin, as a theme the cashier can change. A skin the PC no
        /// longer has falls back to the default light one.
        /// </summary>
        public static CustomTheme FromSkin(string key)
        {
            var existing = Find(key);
            if (existing is not null)
            {
                var copy = existing.Clone();
                // With no id, saving the copy gives it a new file instead of overwriting the theme
                // it came from.
                copy.Id = null;
                copy.Name = existing.Name + " copy";
                // The picture is embedded in the copy because the copy will have a different id,
                // and a file named after the old id would not be found.
                if (copy.Background == "Picture" &&
                    File.Exists(PicturePath(existing.Id!)))
                    copy.Picture = Convert.ToBase64String(File.ReadAllBytes(PicturePath(existing.Id!)));
                return copy;
            }

            if (!ThemeManager.IsBuiltIn(key)) key = "ModernLight";
            var d = ThemeManager.LoadSkin(key);
            var card = ((SolidColorBrush)d["CardBrush"]).Color;
            return new CustomTheme
            {
                Name = "My " + ThemeManager.Skins.First(s => s.Key == key).Name,
                BasedOn = key,
                Accent = Contrast.Hex((Color)d["AccentColor"]),
                Sidebar = Contrast.Hex(((SolidColorBrush)d["NavBgBrush"]).Color),
                Dark = (bool)d["SkinIsDark"],
                Background = d["BackdropBrush"] is DrawingBrush ? "Photo" : "None",
                CardOpacity = d["BackdropBrush"] is DrawingBrush ? (int)Math.Round(card.A / 255.0 * 100) : 100,
            };
        }

        public static void Save(CustomTheme t)
        {
            Directory.CreateDirectory(Folder);
            // Once a picture has been written to its own file, it is cleared from the theme so the
            // JSON file stays small.
            t.Id ??= NewId();
            if (t.Picture is not null)
            {
                File.WriteAllBytes(PicturePath(t.Id), Convert.FromBase64String(t.Picture));
                t.Picture = null;
            }
            // Changing away from a picture background removes the old picture file.
            if (t.Background != "Picture") TryDelete(PicturePath(t.Id));
            File.WriteAllText(FilePath(t.Id), JsonSerializer.Serialize(t, Json));
        }

        public static void Delete(string id)
        {
            TryDelete(FilePath(id));
            TryDelete(PicturePath(id));
        }

        /// <summary>
        /// Writes a theme with its picture inside the file, so it can be sent to
        /// another till as one file. The id is left out: the receiving till gives
        /// the theme its own.
        /// </summary>
        public static void Export(CustomTheme t, string file)
        {
            var copy = t.Clone();
            copy.Id = null;
            // An embedded picture that is already present is kept, and only a saved picture file
            // is read in.
            if (copy.Background == "Picture" && copy.Picture is null &&
                t.Id is not null && File.Exists(PicturePath(t.Id)))
                copy.Picture = Convert.ToBase64String(File.ReadAllBytes(PicturePath(t.Id)));
            File.WriteAllText(file, JsonSerializer.Serialize(copy, Json));
        }

        public static CustomTheme Import(string file)
        {
            CustomTheme? t;
            try
            {
                // A larger file is not a theme, and deserialising it would only use up memory.
                if (new FileInfo(file).Length > 4_000_000) throw new InvalidDataException("The file is too large for a theme.");
                t = JsonSerializer.Deserialize<CustomTheme>(File.ReadAllText(file));
            }
            catch (InvalidDataException) { throw; }
            catch (Exception) { throw new InvalidDataException("This is not a RetailKey Dine theme file."); }

            if (!Validate(t, out var problem)) throw new InvalidDataException(problem);

            if (t!.Background == "Picture")
            {
                // The picture is decoded and then encoded again as a JPEG at 480 px wide. If it is
                // missing or unreadable, the built-in photo is used instead of failing the import.
                try { t.Picture = Jpeg(PictureFromBase64(t.Picture ?? throw new FormatException())); }
                catch { t.Background = "Photo"; t.Picture = null; }
            }
            else t.Picture = null;

            var taken = new HashSet<string>(List().Select(x => x.Name), StringComparer.CurrentCultureIgnoreCase);
            var name = t.Name;
            // Duplicate names get a number added. For example, if "Bistro" and "Bistro (2)" are
            // taken, the theme becomes "Bistro (3)".
            for (var n = 2; taken.Contains(name); n++) name = t.Name + " (" + n + ")";
            t.Name = name;

            // The id from the file is ignored, so an imported theme can never overwrite one
            // already on this till.
            t.Id = null;
            Save(t);
            return t;
        }

        // ---------- picture ----------

        /// <summary>A picture file, blurred and compressed for a theme.</summary>
        public static string PictureFromFile(string file) => Jpeg(ThemeImages.BlurFile(file, 8, 0));

        private static string Jpeg(BitmapSource image)
        {
            var enc = new JpegBitmapEncoder { QualityLevel = 85 };
            enc.Frames.Add(BitmapFrame.Create(image));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return Convert.ToBase64String(ms.ToArray());
        }

        public static BitmapSource PictureFromBase64(string base64)
        {
            var src = new BitmapImage();
            src.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap can be frozen and used
            // from other threads.
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.StreamSource = new MemoryStream(Convert.FromBase64String(base64));
            src.DecodePixelWidth = 480;
            src.EndInit(); src.Freeze();
            return src;
        }

        public static BitmapSource? PictureOf(CustomTheme t)
        {
            try
            {
                if (t.Picture is not null) return PictureFromBase64(t.Picture);
                if (t.Id is not null && File.Exists(PicturePath(t.Id))) return ThemeImages.Load(PicturePath(t.Id));
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The id uses 10 hex digits of a GUID, with "t" in front.
        /// </summary>
        private static string NewId() => "t" + Guid.NewGuid().ToString("N")[..10];

        private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    }
}
