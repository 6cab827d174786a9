using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TORRAVIO
{
    /// <summary>The item and group pictures kept beside the program.</summary>
    internal static class ImageHelper
    {
        /// <summary>The folder of one kind of picture (ItemImage, GroupImage).</summary>
        public static string ImageFolder(string kind) => Path.Combine(AppContext.BaseDirectory, kind);

        /// <summary>
        /// The picture read into memory, so the file is not held open; decodeWidth above 0 scales it
        /// down while reading. A missing or unreadable file gives null.
        /// </summary>
        public static ImageSource Load(string path, int decodeWidth)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                if (decodeWidth > 0) image.DecodePixelWidth = decodeWidth;
                image.UriSource = new Uri(Path.GetFullPath(path));
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }
    }
}
