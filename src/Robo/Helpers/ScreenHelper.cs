/*
 * Numbers monitors in a fixed order, with the primary first and the rest left to right, and maps
 * points and indexes onto that order. Each call rereads the current monitor list.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Robo.Helpers;

internal static class ScreenHelper
{
    // Screens sorted: primary first, then by horizontal position (left to right)
    public static Screen[] GetOrderedScreens()
    {
        var primary = Screen.PrimaryScreen!;
        var others = Screen.AllScreens.Where(s => !s.Primary).OrderBy(s => s.Bounds.Left).ToArray();
        var result = new Screen[1 + others.Length];
        result[0] = primary;
        others.CopyTo(result, 1);
        return result;
    }

    public static int GetScreenIndex(Point point)
    {
        var screens = GetOrderedScreens();
        for (int i = 0; i < screens.Length; i++)
            if (screens[i].Bounds.Contains(point)) return i;
        // A point that lies on no monitor falls back to the primary screen's index 0.
        return 0;
    }

    public static Rectangle GetUsableScreenBounds(int index)
    {
        var screens = GetOrderedScreens();
        // An out-of-range index falls back to the primary screen. WorkingArea excludes taskbars.
        if (index < 0 || index >= screens.Length) index = 0;
        return screens[index].WorkingArea;
    }

    /// <summary>
    /// Only the top-left corner decides, so a window straddling two screens counts as being on the
    /// one holding its corner.
    /// </summary>
    public static int GetScreenIndexForRect(Rectangle rect) => GetScreenIndex(rect.Location);
}
