namespace TORRAVIO.Controls;

using System.Globalization;
using System.Windows.Data;

/// <summary>
/// Display-layer Title Case conversion for values stored in ALL-CAPS. Small words
/// (and/or/with) stay lowercase mid-phrase, recognised acronyms stay uppercase, and mixed-case
/// tokens (custom names) are preserved. Empty strings pass through.
/// </summary>
public sealed class TitleCase : IValueConverter
{
    // Recognised acronyms that must stay uppercase (POS, KOT, QSR, UPI, …). Tokens that already
    // mix upper- and lowercase letters are custom and left untouched.
    private static readonly string[] Keep = { "KOT", "KOTS", "GST", "HSN", "QSR", "UPI", "VAT", "POS", "CSV", "XML", "PC", "ID" };
    /// <summary>
    /// Compared against the lowercased token and only when i &gt; 0, so a phrase never starts with
    /// a lowercase word: "AND MORE" gives "And More".
    /// </summary>
    private static readonly string[] Small = { "and", "or", "of", "with", "by", "per", "to", "the", "a", "in", "on", "for" };

    public static string Convert(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        var parts = s.Split(' ');
        for (int i = 0; i < parts.Length; i++)
        {
            var t = parts[i];
            // Letters are bounded by a and b so that digits and punctuation around a word survive.
            // "(2PC)" has core "PC", which is kept upper and rebuilt as "(2PC)".
            int a = 0, b = t.Length;
            while (a < b && !char.IsLetter(t[a])) a++;   // skip leading numbers/apostrophes
            while (b > a && !char.IsLetter(t[b - 1])) b--; // skip trailing punctuation
            // A token with no letters, such as "42", "&" or an empty piece from a double space, is
            // left exactly as written.
            if (a >= b) continue;
            var core = t.Substring(a, b - a);
            var up = core.ToUpperInvariant();
            string fixedCore;
            // KOTS is the one acronym given a lowercase plural suffix; the others are stored upper
            // already.
            if (Array.Exists(Keep, k => k == up)) fixedCore = up == "KOTS" ? "KOTs" : up;
            else if (core.Any(char.IsLower) && core.Any(char.IsUpper)) fixedCore = core; // already mixed-case; keep
            else if (i > 0 && Array.Exists(Small, w => w == core.ToLowerInvariant())) fixedCore = core.ToLowerInvariant(); // minor word mid-phrase
            else fixedCore = char.ToUpperInvariant(core[0]) + core.Substring(1).ToLowerInvariant();
            // Only spaces were split on, so "SALAD/SOUP" is a single token with core "SALAD/SOUP"
            // and becomes "Salad/soup".
            parts[i] = t.Substring(0, a) + fixedCore + t.Substring(b);
        }
        // Joined with single spaces, so runs of spaces in the input are kept as they were.
        return string.Join(" ", parts);
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string s ? Convert(s) : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
