using System.Windows;

namespace TORRAVIO
{
    internal static class ElementLocation
    {
        public static System.Drawing.Point get_Location(FrameworkElement element)
        {

            // Anything not visible, including collapsed, maps to a far-off position.
            if (element.Visibility != Visibility.Visible)
            {
                return new System.Drawing.Point(0, 32000);
            }
            return new System.Drawing.Point(0, 0);

        }

        public static void set_Location(FrameworkElement element, System.Drawing.Point value)
        {
            // Positions with Y of 1000 or more hide the element.
            element.Visibility = value.Y < 1000 ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
