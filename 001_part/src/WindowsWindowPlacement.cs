using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Where the launcher's windows open: the main window's saved bounds, kept in the data folder, on
/// the connected screen that holds them, else on the primary screen.
/// </summary>
internal static class WindowsWindowPlacement {
    const string FileName = "window-placement.json";

    /// <summary>
    /// Area is the screen's working area, in device pixels.
    /// </summary>
    internal sealed class Display {
        internal Rectangle Area;
        internal int Dpi;
    }

    internal sealed class Decision {
        internal Display Screen;
        internal Rectangle Bounds;
    }

    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromPoint(Point point, uint flags);
    [DllImport("shcore.dll")]
    static extern int GetDpiForMonitor(IntPtr monitor, int kind, out uint x, out uint y);

    /// <summary>
    /// The primary screen comes first. GetDpiForMonitor is missing before Windows 8.1, and then the
    /// system DPI stands.
    /// </summary>
    internal static List<Display> ConnectedScreens() {
        int system;
        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) system = (int)Math.Round(g.DpiX);
        var screens = new List<Display>();
        foreach (Screen screen in Screen.AllScreens) {
            int dpi = system;
            uint x, y;
            // 2 is MONITOR_DEFAULTTONEAREST and 0 the effective DPI.
            try { if (GetDpiForMonitor(MonitorFromPoint(screen.Bounds.Location, 2), 0, out x, out y) == 0) dpi = (int)x; } catch { }
            screens.Insert(screen.Primary ? 0 : screens.Count, new Display { Area = screen.WorkingArea, Dpi = dpi });
        }
        return screens;
    }

    /// <summary>
    /// The main window's saved bounds, or null when there are none or they cannot be read.
    /// </summary>
    internal static Rectangle? Read(string dataFolder) {
        try {
            string file = Path.Combine(dataFolder, FileName);
            WindowsEntry.NoLinks(file);
            var saved = WindowsEntry.Json.Deserialize<Dictionary<string, int>>(File.ReadAllText(file, Encoding.UTF8));
            var bounds = new Rectangle(saved["x"], saved["y"], saved["width"], saved["height"]);
            return bounds.Width > 0 && bounds.Height > 0 ? bounds : (Rectangle?)null;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Saved bounds are kept on the connected screen that holds their centre. Otherwise the window
    /// takes 1280 x 800 logical pixels, at most the primary working area, centred on it.
    /// </summary>
    internal static Decision Decide(Rectangle? saved, List<Display> screens) {
        if (saved.HasValue) {
            var centre = new Point(saved.Value.Left + saved.Value.Width / 2, saved.Value.Top + saved.Value.Height / 2);
            foreach (Display screen in screens)
                if (screen.Area.Contains(centre)) return new Decision { Screen = screen, Bounds = saved.Value };
        }
        Display primary = screens[0];
        var size = new Size(Math.Min(primary.Area.Width, 1280 * primary.Dpi / 96), Math.Min(primary.Area.Height, 800 * primary.Dpi / 96));
        return new Decision { Screen = primary, Bounds = new Rectangle(primary.Area.Left + (primary.Area.Width - size.Width) / 2,
            primary.Area.Top + (primary.Area.Height - size.Height) / 2, size.Width, size.Height) };
    }

    /// <summary>
    /// Called as the main window closes. The data folder is the host's and is not made here; a
    /// placement that cannot be written leaves the last one.
    /// </summary>
    internal static void Write(string dataFolder, Rectangle bounds) {
        try {
            string file = Path.Combine(dataFolder, FileName);
            WindowsEntry.NoLinks(file);
            File.WriteAllText(file, WindowsEntry.Json.Serialize(new { x = bounds.X, y = bounds.Y, width = bounds.Width, height = bounds.Height }), new UTF8Encoding(false));
        } catch { }
    }
}
