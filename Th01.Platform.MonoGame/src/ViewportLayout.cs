using Th01.Core.Graphics;

namespace Th01.Platform.MonoGame;

/// <summary>Where the 640x400 picture sits in the window for each <see cref="ScaleMode"/>.</summary>
public static class ViewportLayout
{
    /// <summary>
    /// Integer: the largest whole multiple that fits (at least 1), centred. Fit: the largest box
    /// of the picture's shape, centred. Stretch: the whole window.
    /// </summary>
    public static (int X, int Y, int Width, int Height) Compute(int windowW, int windowH, ScaleMode mode)
    {
        const int W = Framebuffer.Width, H = Framebuffer.Height;
        if (mode == ScaleMode.Stretch) return (0, 0, windowW, windowH);
        double scale = Math.Min((double)windowW / W, (double)windowH / H);
        // For example, a 1280x800 window gives 2 and a 1000x700 window 1.5625, floored to 1 when Integer.
        if (mode == ScaleMode.Integer) scale = Math.Max(1, Math.Floor(scale));
        int w = (int)(W * scale), h = (int)(H * scale);
        return ((windowW - w) / 2, (windowH - h) / 2, w, h);
    }
}
