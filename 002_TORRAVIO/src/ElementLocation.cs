/*
 * Gives framework elements a Location property tied to visibility: a visible element reads as (0,
 * 0), and any other state reads as (0, 32000).
 */
using System.Windows;

namespace TORRAVIO
{
    internal static class ElementLocation
    {
        extension(FrameworkElement element)
        {
            public System.Drawing.Point Location
            {
                get
                {

                    if (element.Visibility != Visibility.Visible)
                    {
                        return new System.Drawing.Point(0, 32000);
                    }
                    return new System.Drawing.Point(0, 0);

                }

                // Setting a Y below 1000 shows the element; any other Y hides it rather than
                // collapsing it.
                set => element.Visibility = value.Y < 1000 ? Visibility.Visible : Visibility.Hidden;
            }
        }
    }
}
