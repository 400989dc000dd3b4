namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// Where the 1280x720 canvas sits in the window and how to map a mouse position
/// back onto it. A mouse position comes in window coordinates; Fit says where
/// the canvas was drawn, and ToCanvas takes one back out onto a canvas pixel.
/// The scale factor is fractional, so the window can be smaller than the
/// canvas.
/// </summary>
public static class LauncherViewport
{
    /// <summary>
    /// Where the canvas is when fitted into a window of this size, as (x, y, w,
    /// h): the largest 16:9 box that fits, centred. When the window is smaller
    /// than the canvas the box scales down rather than overflowing.
    /// </summary>
    public static (int X, int Y, int W, int H) Fit(int windowW, int windowH)
    {
        // The smaller ratio bounds the box. For example, a 1920x1200 window gives min(1.5, 1.667)
        // = 1.5, which is a 1920x1080 box at (0, 60).
        var fit = Math.Min(windowW / (double)LauncherCanvas.Width, windowH / (double)LauncherCanvas.Height);
        var w = (int)(LauncherCanvas.Width * fit);
        var h = (int)(LauncherCanvas.Height * fit);
        return ((windowW - w) / 2, (windowH - h) / 2, w, h);
    }

    /// <summary>
    /// The canvas pixel under a window position, or null when it is on the
    /// letterboxing around the canvas.
    /// </summary>
    public static (int X, int Y)? ToCanvas(int mouseX, int mouseY, int windowW, int windowH)
    {
        var (x, y, w, h) = Fit(windowW, windowH);
        // A zero-sized window yields a zero-sized box; this check keeps the division below from
        // dividing by zero.
        if (w <= 0 || h <= 0
            || mouseX < x || mouseY < y || mouseX >= x + w || mouseY >= y + h)
        {
            return null;
        }
        // Integer division truncates toward the box origin. For example, window offset 960 in a
        // 1920-wide box maps to canvas x 640.
        return ((mouseX - x) * LauncherCanvas.Width / w,
                (mouseY - y) * LauncherCanvas.Height / h);
    }
}
