using Th01.Core.Timing;

namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// The launcher's atmosphere: a dark base, a glow, stars, and three scrolling
/// dither bands along the bottom, plus the frame index of a spinning amulet.
/// </summary>
/// <remarks>
/// Everything here is pure data and pure arithmetic, so the whole of it is
/// testable without a window. The base is cached per glow setting.
/// </remarks>
public static class LauncherBackdrop
{
    /// <summary>Rows in each dither band.</summary>
    public const int BandHeight = 10;
    /// <summary>Pixels the bands scroll per tick.</summary>
    public const int BandPixelsPerTick = 1;
    /// <summary>The dither pattern repeats every this many pixels.</summary>
    public const int TilePeriod = 4;

    /// <summary>
    /// Keyed by the glow settings, with no eviction. The lock guards this shared static cache.
    /// </summary>
    private static readonly Dictionary<(int, int, uint, int), uint[]> Cache = new();
    public static bool Dither(DitherKind kind, int tx, int ty)
    {
        // quarter is the 2x2 block at tile x 2..3, y 0..1, and second is the block at x 0..1, y
        // 2..3. The kinds darken a quarter, a half and three quarters of each 4x4 tile.
        bool quarter = (tx & 3) >= 2 && (ty & 3) < 2;
        bool second = (tx & 3) < 2 && !((ty & 3) < 2);
        bool dark;
        switch (kind)
        {
            case DitherKind.Quarter:
                dark = quarter;
                break;
            case DitherKind.Half:
                dark = quarter || second;
                break;
            default:
                dark = !quarter;
                break;
        }
        return dark;
    }
    /// <summary>
    /// 32 frames every 56.423 ticks. For example, tick 100 gives 3200000 / 56423 = 56, and 56 % 32
    /// = 24. The long keeps the product from overflowing.
    /// </summary>
    public static int SpinFrame(int tick) => (int)(tick * 32L * 1000 / TickRate.TicksPerThousandSeconds % 32);
    /// <summary>
    /// Always 0..3 for non-negative ticks. For example, tick 6 gives 2.
    /// </summary>
    public static int ScrollOffset(int tick) => (int)(tick * (long)BandPixelsPerTick % TilePeriod);
    public static uint[] Base(
        int glowXPercent, int glowYPercent, uint glowColor, int glowAlpha, bool wide)
    {
        // The glow is a derived texture, not a thing the player can change.
        var key = (glowXPercent, glowYPercent, glowColor, glowAlpha + (wide ? 1000 : 0));
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var hit))
            {
                return hit;
            }

            var pixels = new uint[LauncherCanvas.Width * LauncherCanvas.Height];

            // Glow centre in percent of the backdrop; radii 60% of the width and 70% of the height.
            double halfW = LauncherCanvas.Width * glowXPercent / 100.0;
            double halfH = LauncherCanvas.Height * glowYPercent / 100.0;
            double radius = LauncherCanvas.Width * 600 / 1000.0;
            double radiusY = LauncherCanvas.Height * 0.7;

            var c = new LauncherCanvas();
            for (int y = 0; y < LauncherCanvas.Height; y++)
            {
                for (int x = 0; x < LauncherCanvas.Width; x++)
                {
                    double dx = (x - halfW) / radius;
                    double dy = (y - halfH) / radiusY;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    // Falls linearly from glowAlpha at the centre to 0 at d = 0.7. For example, d
                    // = 0.35 gives half of glowAlpha.
                    int alpha = d >= 0.7 ? 0 : (int)(glowAlpha * (1 - d / 0.7));
                    pixels[y * LauncherCanvas.Width + x] = alpha <= 0
                        ? 0xFF080616
                        : LauncherCanvas.Mix(0xFF080616, glowColor, alpha);
                }
            }
            c.CopyFrom(pixels);

            // Bright and faint stars, two by two pixels each.
            foreach ((int x, int y, bool bright) in Stars(wide))
            {
                c.FillRect(x, y, 2, 2, bright ? 0xFFF4F4FFu : 0xFF5A56A8u);
            }

            Cache[key] = c.Pixels;
            return c.Pixels;
        }
    }

    private static IEnumerable<(int X, int Y, bool Bright)> Stars(bool wide)
    {
        // The first eight on a narrow backdrop; the wide one keeps all twelve.
        var all = new (int X, int Y, bool Bright)[]
        {
            (140, 36, true), (420, 92, false), (610, 28, false), (760, 120, true),
            (910, 64, false), (1040, 30, true), (1180, 110, false), (1240, 200, false),
            (700, 210, false), (60, 250, false), (330, 214, true), (1100, 250, true),
        };

        if (!wide)
        {
            // Only the first eight stars lie inside a narrow backdrop's layout.
            return all.Take(8);
        }

        return all;
    }
    /// <summary>
    /// Lays the three dither bands, one under the other, in the thirty rows
    /// above the bottom edge less <paramref name="bottomOffset"/>, scrolled by the tick.
    /// </summary>
    public static void DrawBands(LauncherCanvas c, int tick, int bottomOffset)
    {
        int scroll = ScrollOffset(tick);
        // With bottomOffset 0, the bands fill rows 690..719.
        int from = LauncherCanvas.Height - bottomOffset - 30;
        for (int t = 0; t < 3; t++)
        {
            for (int row = 0; row < BandHeight; row++)
            {
                for (int x = 0; x < LauncherCanvas.Width; x++)
                {
                    // row restarts at 0 for each band, so every band begins its pattern at tile
                    // row 0. Adding scroll moves the pattern one pixel per tick.
                    if (Dither((DitherKind)t, x + scroll, row))
                    {
                        c.Put(x, from + t * BandHeight + row, 0xFF1B1650);
                    }
                }
            }
        }
    }
}
