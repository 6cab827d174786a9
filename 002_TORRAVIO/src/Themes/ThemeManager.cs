using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace TORRAVIO
{
    /// <summary>
    /// The skins: the two built in (Themes/&lt;key&gt;.xaml) and the member's own themes
    /// (CustomThemes). The applied one is merged into the application's resources.
    /// </summary>
    public static class ThemeManager
    {
        public static readonly IReadOnlyList<(string Key, string Name)> Skins =
            [("ModernLight", "Modern Light"), ("PremiumMidnight", "Premium Midnight")];

        /// <summary>Raised after a skin has been applied.</summary>
        public static event Action SkinChanged;

        public static string Current { get; private set; }
        private static ResourceDictionary _applied;

        public static bool IsBuiltIn(string key) => Skins.Any(s => s.Key == key);

        /// <summary>A built-in skin's tokens, freshly loaded.</summary>
        public static ResourceDictionary LoadSkin(string key) =>
            new() { Source = new Uri($"pack://application:,,,/TORRAVIO;component/Themes/{key}.xaml", UriKind.Absolute) };

        /// <summary>
        /// Applies a built-in skin or a custom theme by key; an unknown key, or a theme that
        /// will not read, falls back to ModernLight.
        /// </summary>
        public static void Apply(string key)
        {
            ResourceDictionary skin;
            var custom = CustomThemes.Find(key);
            if (custom != null) skin = ThemeBuilder.Build(custom).Tokens;
            else skin = LoadSkin(IsBuiltIn(key) ? key : key = "ModernLight");

            var merged = Application.Current.Resources.MergedDictionaries;
            if (_applied != null) merged.Remove(_applied);
            merged.Add(skin);
            _applied = skin;
            Current = key;
            SkinChanged?.Invoke();
        }
    }
}
