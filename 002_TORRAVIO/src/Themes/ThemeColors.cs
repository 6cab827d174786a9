using System.Windows;
using System.Windows.Media;
using DrawingColor = System.Drawing.Color;

namespace TORRAVIO
{
    /// <summary>
    /// The legacy BackColor/ForeColor values on a themed screen: the white and black the
    /// old forms were written with stand for the skin's card and text brushes, so they
    /// follow the skin; any other colour is shown as it is.
    /// </summary>
    public static class ThemeColors
    {
        public static object Resolve(DrawingColor color, bool foreground)
        {
            var app = Application.Current;
            var rgb = color.ToArgb() & 0xFFFFFF;
            if (app != null && color.A == 255)
            {
                if (!foreground && rgb == 0xFFFFFF && app.TryFindResource("CardBrush") is Brush card) return card;
                if (foreground && rgb == 0 && app.TryFindResource("TextBrush") is Brush text) return text;
            }
            return color.ToBrush();
        }

        public static DrawingColor GetBack(FrameworkElement element, Brush brush) => brush.ToDrawingColor();
        public static DrawingColor GetFore(FrameworkElement element, Brush brush) => brush.ToDrawingColor();

        /// <summary>
        /// An empty colour gives the element back to its style. A back colour on an element whose
        /// text colour the code never set takes a text colour that reads on it.
        /// </summary>
        public static void SetBack(FrameworkElement element, DependencyProperty back, DependencyProperty fore, DrawingColor color)
        {
            if (color.IsEmpty) { element.ClearValue(back); return; }
            element.SetValue(back, Resolve(color, false));
            if (color.A == 255 && (color.ToArgb() & 0xFFFFFF) != 0xFFFFFF && element.ReadLocalValue(fore) == DependencyProperty.UnsetValue)
                element.SetValue(fore, new SolidColorBrush(Contrast.BestText([Color.FromRgb(color.R, color.G, color.B)])));
        }

        public static void SetFore(FrameworkElement element, DependencyProperty fore, DrawingColor color)
        {
            if (color.IsEmpty) { element.ClearValue(fore); return; }
            element.SetValue(fore, Resolve(color, true));
        }
    }
}
