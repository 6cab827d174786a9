using System.Windows;

namespace TORRAVIO.TableWiseSplitSaleUi;

internal static class TableWiseSplitSaleLocationExtensions
{
    extension(FrameworkElement element)
    {
        // Maps old-style control locations onto visibility: a hidden element
        // reports a far-away position, and a far-away position hides the element.
        /// <summary>
        /// A coordinate of 3000 or more on either axis counts as off-screen, so 32000 from the getter
        /// comes back as collapsed.
        /// </summary>
        public System.Drawing.Point Location
        {
            get => element.Visibility == Visibility.Visible
                ? new System.Drawing.Point()
                : new System.Drawing.Point(0, 32_000);
            set => element.Visibility = value.Y >= 3_000 || value.X >= 3_000
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }
}
