using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Obrotro.DesktopViewer.Utilities
{
    /// <summary>
    /// The screens that share a non-empty area with a rectangle, so a rectangle of zero height
    /// touches none.
    /// </summary>
    public class MonitorInfo
    {
        public MonitorInfo(Rectangle rect)
        {
            Monitors = new List<Screen>();
            foreach (var screen in Screen.AllScreens)
            {
                Rectangle shared = Rectangle.Intersect(screen.Bounds, rect);
                if (shared.Width > 0 && shared.Height > 0) Monitors.Add(screen);
            }
        }

        public List<Screen> Monitors { get; private set; }
    }
}
