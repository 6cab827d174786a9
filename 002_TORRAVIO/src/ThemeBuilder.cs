using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace TORRAVIO
{
    public sealed class ThemeBuild
    {
        public required ResourceDictionary Tokens { get; init; }
        public required List<string> Notes { get; init; }
        /// <summary>The opacity that was actually used, after any readability fix-up.</summary>
        public required int CardOpacity { get; init; }
    }

    /// <summary>
    /// Makes a complete set of theme tokens from the few values a skin is really
    /// made of: an accent, a sidebar colour, a page, cards, a font size and
    /// whether a picture should show behind.
    /// <para>
    /// Every text colour is fixed up against the backgrounds it can appear on,
    /// and anything that had to be fixed is reported back.
    /// </para>
    /// </summary>
    public static class ThemeBuilder
    {
        /// <summary>Keys that describe a skin's style rather than its colours; switching between light and dark keeps them.</summary>
        private static readonly HashSet<string> StyleKeys = [
            "RadiusCard", "RadiusControl", "RadiusPill", "UiFont", "HeadFont", "HeadWeight", "IconFont",
            "KpiIconVisibility",
            "TileAccentBrush", "TileInfoBrush", "TileSuccessBrush", "TilePurpleBrush",
            "TileNeutralBrush", "TileWarningBrush", "TileDangerBrush"
        ];

        /// <summary>The tint laid over a picture for a dark theme.</summary>
        private static readonly Color DarkWash = Color.FromRgb(14, 16, 22);

        public static ThemeBuild Build(CustomTheme t)
        {
            static Color Opaque(Color c) => Color.FromRgb(c.R, c.G, c.B);
            // Alpha is clamped to 0–1 before scaling. For example, 0.82 × 255 gives about 209.
            static Color A(Color c, double alpha) =>
                Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), c.R, c.G, c.B);

            var notes = new List<string>();
            var skin = ThemeManager.LoadSkin(ThemeManager.IsBuiltIn(t.BasedOn) ? t.BasedOn : "ModernLight");
            var d = new ResourceDictionary();

            Color C(string key)
            {
                // A key missing from every skin shows up as magenta instead of throwing an error.
                if (d[key] is not SolidColorBrush b)
                    return d[key] is Color c ? c : Colors.Magenta;
                return b.Color;
            }
            void Set(string key, Color c) { var b = new SolidColorBrush(c); b.Freeze(); d[key] = b; }

            // The skin is copied in first, so any key not set below keeps the skin's own value.
            foreach (var k in skin.Keys) d[k] = skin[k];

            // A skin turned from light to dark, or the other way, takes its colours
            // from the built-in skin of the other kind; its style keys stay its own.
            var wasDark = (bool)skin["SkinIsDark"];
            if (t.Dark != wasDark)
            {
                var other = ThemeManager.LoadSkin(t.Dark ? "PremiumMidnight" : "ModernLight");
                foreach (var k in other.Keys)
                {
                    // Keys from the other skin are cast to string, so every key in a skin must be
                    // a string.
                    if (StyleKeys.Contains((string)k)) continue;
                    d[k] = other[k];
                }
            }

            // The base colours are read after any switch between light and dark, so they come from
            // the skin that will be used.
            var card = Opaque(C("CardBrush"));
            var surface2 = Opaque(C("Surface2Brush"));
            var page = Opaque(C("PageBrush"));
            var header = Opaque(C("HeaderBgBrush"));
            var rowAlt = Opaque(C("RowAltBrush"));
            var text = C("TextBrush");
            var muted = C("MutedTextBrush");

            // ---------- the backdrop ----------

            BitmapSource? picture = t.Background switch
            {
                "Photo" => ThemeImages.Load("pack://application:,,,/Assets/Backdrops/restaurant.jpg"),
                "Picture" => CustomThemes.PictureOf(t),
                _ => null,
            };
            if (t.Background == "Picture" && picture is null)
                notes.Add("The background picture is missing, so no picture is used.");

            // Without a picture, cards are always fully opaque, whatever CardOpacity says.
            var opacity = picture is null ? 1.0 : t.CardOpacity / 100.0;
            if (picture is null && t.CardOpacity < 100 && t.Background == "None")
                notes.Add("Card transparency only shows with a background picture.");

            var wash = t.Dark ? DarkWash : Colors.White;

            // The blend is raised until the page's text reads on the lightest and
            // the darkest part of the picture.
            var blend = t.Dark ? 0.55 : 0.42;
            // Without a picture, both ends stay equal to the plain page colour, so every contrast
            // check is done against the page alone.
            var pageLow = page;
            var pageHigh = page;

            // What a surface of the given opacity looks like: over a picture it lies
            // between its blend with the lightest and the darkest part of the page.
            Color[] On(Color surface, double alpha)
            {
                if (picture is not null)
                    return [Contrast.Blend(pageLow, surface, alpha), Contrast.Blend(pageHigh, surface, alpha)];
                return [surface];
            }

            if (picture is not null)
            {
                var raised = false;
                for (; ; )
                {
                    (pageLow, pageHigh) = ThemeImages.Extremes(picture, wash, blend);
                    // The blend rises in steps of 0.04 and stops at 0.94 even if the text is still
                    // hard to read. For example, a light theme goes 0.42, 0.46 and so on.
                    if (blend >= 0.94 ||
                        Contrast.Worst(text, [pageLow, pageHigh]) >= 4.5 &&
                        Contrast.Worst(Contrast.Mix(muted, text, 0.35), [pageLow, pageHigh]) >= 4.5) break;
                    raised = true;
                    blend += 0.04;
                }
                if (raised)
                    notes.Add("The picture was made " + (t.Dark ? "darker" : "lighter") + " so text on it stays readable.");

                d["BackdropBrush"] = ThemeImages.Backdrop(picture, wash, blend);
            }
            else
            {
                Set("BackdropBrush", page);
            }

            var opacity0 = opacity;
            // Card opacity rises in steps of 5% up to 100%. The header is checked at 0.82 of the
            // card opacity because that is how see-through it is made below.
            for (; opacity < 1
                && (Contrast.Worst(text, On(card, opacity)) < 4.5
                || Contrast.Worst(text, On(header, opacity * 0.82)) < 4.5); opacity = Math.Min(1, opacity + 0.05)) { }
            // The extra 0.001 stops tiny rounding differences from producing a note.
            if (opacity > opacity0 + 0.001)
                notes.Add($"Cards were made less see-through ({opacity0 * 100:0}% to {opacity * 100:0}%) so text on them stays readable.");

            Set("CardBrush", A(card, opacity));
            Set("Surface2Brush", A(surface2, opacity * 0.91));
            // The page is kept more see-through than the cards, at 0.89 of their opacity, but only
            // when there is a picture.
            Set("PageBrush", A(page, picture is null ? 1 : opacity * 0.89));
            Set("HeaderBgBrush", A(header, opacity * 0.82));
            d["HeaderGradient"] = d["HeaderBgBrush"];
            Set("RowAltBrush", A(rowAlt, opacity * 0.8));
            Set("PopupBrush", card);

            // Without a picture the cards are opaque, so a see-through border is
            // replaced by a solid one mixed from the card and the text.
            if (picture is null)
                if (C("BorderBrush").A < 255) Set("BorderBrush", Contrast.Mix(card, text, 0.12));

            // ---------- text ----------

            var onCards = On(card, opacity).Concat(On(surface2, opacity * 0.91)).ToArray();
            var onHeader = On(header, opacity * 0.82);
            var everywhere = onCards.Concat(onHeader).Concat(new[] { pageLow, pageHigh }).ToArray();

            // Main and muted text are checked against every surface they can appear on, including
            // both ends of the page.
            text = Contrast.Ensure(text, 4.5, everywhere);
            muted = Contrast.Ensure(muted, 4.5, everywhere);
            Set("TextBrush", text);
            Set("MutedTextBrush", muted);
            Set("HeaderTextBrush", Contrast.Ensure(C("HeaderTextBrush"), 4.5, onHeader));
            Set("HeaderMutedBrush", Contrast.Ensure(C("HeaderMutedBrush"), 4.5, onHeader));
            Set("GridHeaderTextBrush", Contrast.Ensure(C("GridHeaderTextBrush"), 4.5, [C("GridHeaderBgBrush")]));
            Set("KeyTextBrush", Contrast.Ensure(C("KeyTextBrush"), 4.5, [C("KeyBgBrush")]));

            // ---------- accent ----------

            Contrast.TryParse(t.Accent, out var accent);
            var picked = accent;
            // The accent needs a ratio of 3 against the cards. It is then pushed further to reach
            // 4.5 against its own text colour, and the text colour is picked again for the final
            // accent.
            accent = Contrast.Ensure(accent, 3, onCards);
            var onAccent = Contrast.BestText([accent]);
            accent = Contrast.Ensure(accent, 4.5, [onAccent]);
            onAccent = Contrast.BestText([accent]);
            if (accent != picked)
                notes.Add($"The accent colour was adjusted ({Contrast.Hex(picked)} to {Contrast.Hex(accent)}) so buttons and marks stay readable.");

            var accentShade = Contrast.Mix(accent, Colors.Black, 0.14);
            // If the darker shade would make the text on the accent hard to read, the gradient
            // stays a flat accent.
            if (Contrast.Ratio(onAccent, accentShade) < 4.5) accentShade = accent;
            var accentSoft = Contrast.Mix(card, accent, t.Dark ? 0.2 : 0.12);
            var accentDark = Contrast.Ensure(t.Dark ? Contrast.Mix(accent, Colors.White, 0.1) : accentShade, 4.5,
                onCards.Append(accentSoft).ToArray());

            d["AccentColor"] = accent;
            d["AccentDarkColor"] = accentDark;
            d["AccentSoftColor"] = accentSoft;

            Set("AccentBrush", accent);
            Set("AccentDarkBrush", accentDark);
            Set("AccentSoftBrush", accentSoft);
            Set("OnAccentBrush", onAccent);
            d["AccentGradient"] = Gradient(accent, accentShade,
                new Point(0, 0), new Point(1, 1));

            Set("TabSelectedBgBrush", accent);
            Set("TabSelectedTextBrush", onAccent);
            var selection = Contrast.Mix(card, accent, t.Dark ? 0.3 : 0.2);
            Set("SelectionBrush", selection);
            Set("SelectionTextBrush", Contrast.Ensure(text, 4.5, [selection]));
            Set("HoverBrush", Contrast.Mix(card, accent, 0.07));
            Set("CaptionHoverBrush", Contrast.Mix(card, accent, 0.1));

            // A skin whose selected chips are not the soft accent shows them in the full accent.
            var solidChips = ((SolidColorBrush)skin["ChipSelectedBgBrush"]).Color != ((SolidColorBrush)skin["AccentSoftBrush"]).Color;
            Set("ChipSelectedBgBrush", solidChips ? accent : accentSoft);
            Set("ChipSelectedTextBrush", solidChips ? onAccent : accentDark);
            Set("ChipSelectedBorderBrush", accent);

            // A tile that followed the skin's accent follows the new one.
            if (skin["TileAccentBrush"] is LinearGradientBrush tile
                && tile.GradientStops[0].Color == (Color)skin["AccentColor"])
                d["TileAccentBrush"] = d["AccentGradient"];

            // ---------- sidebar ----------

            Contrast.TryParse(t.Sidebar, out var sidebar);
            var sidebarTop = Contrast.Mix(sidebar, Colors.White, 0.06);
            var sidebarBottom = Contrast.Mix(sidebar, Colors.Black, 0.14);
            // The sidebar text colour is checked against the gradient's top, middle and bottom so
            // it reads along the whole sidebar.
            var navStrong = Contrast.BestText([sidebarTop, sidebar, sidebarBottom]);

            Set("NavBgBrush", sidebar);
            d["SidebarGradient"] = Gradient(sidebarTop, sidebarBottom,
                new Point(0, 0), new Point(0, 1));
            Set("NavStrongBrush", navStrong);
            Set("NavTextBrush", Contrast.Ensure(Contrast.Mix(sidebar, navStrong, 0.8), 4.5, [sidebarTop, sidebar, sidebarBottom]));
            Set("NavMutedBrush", Contrast.Ensure(Contrast.Mix(sidebar, navStrong, 0.6), 4.5, [sidebarTop, sidebar, sidebarBottom]));
            Set("NavCardBrush", Contrast.Mix(sidebar, navStrong, 0.09));
            Set("NavLineBrush", Contrast.Mix(sidebar, navStrong, 0.14));

            // The selected menu item is shown in the accent, unless the accent is too
            // close to the sidebar to stand out; then a lighter band is used.
            if (Contrast.Ratio(accent, sidebar) >= 1.4)
            {
                d["NavActiveBgBrush"] = Gradient(accent, accentShade,
                    new Point(0, 0), new Point(1, 0));
                Set("NavActiveTextBrush", onAccent);
            }
            else
            {
                var band = Contrast.Mix(sidebar, navStrong, 0.18);
                Set("NavActiveBgBrush", band);
                Set("NavActiveTextBrush", Contrast.Ensure(navStrong, 4.5, [band]));
                notes.Add("The accent is very close to the sidebar colour, so the selected menu item uses a lighter band.");
            }

            var large = t.FontSize == "Large";
            d["FontSmall"] = large ? 13.0 : 12.0;
            d["FontBody"] = large ? 14.5 : 13.0;
            d["FontInput"] = large ? 15.5 : 14.0;

            d["SkinName"] = t.Name;
            d["SkinIsDark"] = t.Dark;
            // The shadows are cloned and frozen so that the new dictionary does not share effect
            // objects with the loaded skin.
            foreach (var key in new[] { "CardShadow", "SoftShadow" })
                if (d[key] is DropShadowEffect sh)
                { var copy = sh.Clone(); copy.Freeze(); d[key] = copy; }

            // The opacity is reported as a whole percentage after any increase. For example, 0.85
            // is reported as 85.
            return new ThemeBuild { Tokens = d, Notes = notes, CardOpacity = (int)Math.Round(opacity * 100) };
        }

        private static LinearGradientBrush Gradient(Color a, Color b, Point start, Point end)
        {
            var g = new LinearGradientBrush(a, b, start, end);
            g.Freeze();
            return g;
        }
    }
}
