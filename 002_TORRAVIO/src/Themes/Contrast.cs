using System.Globalization;
using System.Windows.Media;

namespace TORRAVIO
{
    /// <summary>
    /// Colour arithmetic for the themes: mixing, and the contrast ratio between
    /// two colours as the accessibility guidelines define it (1 to 21).
    /// </summary>
    public static class Contrast
    {
        /// <summary>"#RRGGBB" or "#AARRGGBB"; anything else fails and gives black.</summary>
        public static bool TryParse(string text, out Color color)
        {
            color = Colors.Black;
            var s = (text ?? "").Trim().TrimStart('#');
            if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                return false;
            color = s.Length == 6
                ? Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v)
                : Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        public static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        /// <summary>a moved towards b by t (0 gives a, 1 gives b), opaque.</summary>
        public static Color Mix(Color a, Color b, double t)
        {
            t = Math.Clamp(t, 0, 1);
            byte M(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
            return Color.FromRgb(M(a.R, b.R), M(a.G, b.G), M(a.B, b.B));
        }

        /// <summary>What a surface of the given opacity looks like laid over the page.</summary>
        public static Color Blend(Color page, Color surface, double alpha) => Mix(page, surface, alpha);

        public static double Luminance(Color c)
        {
            static double L(byte v) { var s = v / 255.0; return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4); }
            return 0.2126 * L(c.R) + 0.7152 * L(c.G) + 0.0722 * L(c.B);
        }

        public static double Ratio(Color a, Color b)
        {
            double la = Luminance(a), lb = Luminance(b);
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }

        /// <summary>The lowest ratio of a colour against any of the backgrounds.</summary>
        public static double Worst(Color c, Color[] backgrounds) =>
            backgrounds.Length == 0 ? 21 : backgrounds.Min(b => Ratio(c, b));

        /// <summary>White or near-black, whichever reads better on all the backgrounds.</summary>
        public static Color BestText(Color[] backgrounds)
        {
            var dark = Color.FromRgb(17, 24, 39);
            return Worst(Colors.White, backgrounds) >= Worst(dark, backgrounds) ? Colors.White : dark;
        }

        /// <summary>
        /// The colour moved step by step towards black or white (whichever gains more) until it
        /// reaches the ratio against every background; a colour that already does is returned as it is.
        /// </summary>
        public static Color Ensure(Color c, double ratio, Color[] backgrounds)
        {
            if (Worst(c, backgrounds) >= ratio) return c;
            var target = BestText(backgrounds);
            for (var t = 0.05; t < 1; t += 0.05)
            {
                var m = Mix(c, target, t);
                if (Worst(m, backgrounds) >= ratio) return m;
            }
            return target;
        }
    }
}
