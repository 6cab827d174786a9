using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace TORRAVIO
{
    /// <summary>The pictures behind a theme: loading, blurring, and the washed backdrop brush.</summary>
    public static class ThemeImages
    {
        /// <summary>A file path or pack URI as a frozen bitmap; null when it cannot be read.</summary>
        public static BitmapSource Load(string source)
        {
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.UriSource = new Uri(source, UriKind.RelativeOrAbsolute);
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch { return null; }
        }

        /// <summary>A picture file decoded at the given width (0 for 480) and blurred by the radius.</summary>
        public static BitmapSource BlurFile(string file, int radius, int width)
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.UriSource = new Uri(Path.GetFullPath(file));
            img.DecodePixelWidth = width > 0 ? width : 480;
            img.EndInit();
            img.Freeze();
            if (radius <= 0) return img;

            int w = img.PixelWidth, h = img.PixelHeight;
            var visual = new DrawingVisual { Effect = new BlurEffect { Radius = radius, KernelType = KernelType.Gaussian } };
            using (var dc = visual.RenderOpen())
                // Drawn larger than the frame so the blur does not fade in from the edges.
                dc.DrawImage(img, new Rect(-radius, -radius, w + 2 * radius, h + 2 * radius));
            var rt = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rt.Render(visual);
            rt.Freeze();
            return rt;
        }

        /// <summary>The darkest and the lightest colour of the picture once the wash is laid over it.</summary>
        public static (Color low, Color high) Extremes(BitmapSource picture, Color wash, double blend)
        {
            var bgra = new FormatConvertedBitmap(picture, PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight, stride = w * 4;
            var px = new byte[stride * h];
            bgra.CopyPixels(px, stride, 0);
            Color low = Colors.White, high = Colors.Black;
            double lowL = 2, highL = -1;
            for (int i = 0; i + 3 < px.Length; i += 4)
            {
                var c = Contrast.Mix(Color.FromRgb(px[i + 2], px[i + 1], px[i]), wash, blend);
                var l = Contrast.Luminance(c);
                if (l < lowL) { lowL = l; low = c; }
                if (l > highL) { highL = l; high = c; }
            }
            return (low, high);
        }

        /// <summary>The picture filling the window with the wash over it at the blend's strength.</summary>
        public static object Backdrop(BitmapSource picture, Color wash, double blend)
        {
            var area = new Rect(0, 0, picture.PixelWidth, picture.PixelHeight);
            var group = new DrawingGroup();
            group.Children.Add(new ImageDrawing(picture, area));
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromArgb((byte)Math.Round(Math.Clamp(blend, 0, 1) * 255), wash.R, wash.G, wash.B)), null, new RectangleGeometry(area)));
            var brush = new DrawingBrush(group) { Stretch = Stretch.UniformToFill };
            brush.Freeze();
            return brush;
        }
    }
}
