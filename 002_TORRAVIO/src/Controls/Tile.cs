/*
 * Declares three attached string properties that any DependencyObject can carry. Each has a static
 * Get/Set pair that XAML uses to read and write the value on that element. Glyph has a non-empty
 * default; Description and Shortcut default to null.
 */
using System.Windows;

namespace TORRAVIO.Controls
{
    /// <summary>
    /// Attached-property carrier for Fluent chunky tiles (see RadialMainMenu.xaml buttons).
    /// </summary>
    public static class Tile
    {
        /// <summary>
        /// Uses the same default glyph string as FormWindow.Glyph.
        /// </summary>
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.RegisterAttached("Glyph", typeof(string), typeof(Tile), new PropertyMetadata("\uE8A5"));
        public static string GetGlyph(DependencyObject d) => (string)d.GetValue(GlyphProperty);
        public static void SetGlyph(DependencyObject d, string value) => d.SetValue(GlyphProperty, value);

        /// <summary>
        /// Has no default, so reading it from an element where it was never set returns null.
        /// </summary>
        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.RegisterAttached("Description", typeof(string), typeof(Tile), new PropertyMetadata(default(string)));
        public static string GetDescription(DependencyObject d) => (string)d.GetValue(DescriptionProperty);
        public static void SetDescription(DependencyObject d, string value) => d.SetValue(DescriptionProperty, value);

        /// <summary>
        /// Like Description, an element where it was never set returns null.
        /// </summary>
        public static readonly DependencyProperty ShortcutProperty =
            DependencyProperty.RegisterAttached("Shortcut", typeof(string), typeof(Tile), new PropertyMetadata(default(string)));
        public static string GetShortcut(DependencyObject d) => (string)d.GetValue(ShortcutProperty);
        public static void SetShortcut(DependencyObject d, string value) => d.SetValue(ShortcutProperty, value);
    }
}
