namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// The spinning yin-yang orb: one image per radius and frame, a (2r + 1)-square of ARGB pixels,
/// row-major, 0 where transparent. 32 frames make one turn.
/// </summary>
public static class OrbFrames
{
    private const int FrameCount = 32;

    private const uint Light = 0xFFF4F4FFu;
    private const uint Red = 0xFFFF4455u;

    /// <summary>Keyed by radius and frame, with no eviction; the lock guards the shared cache.</summary>
    private static readonly Dictionary<(int, int), uint[]> Cache = new();

    /// <summary>The orb of radius <paramref name="r"/> at <paramref name="frame"/> (0 to 31), built once.</summary>
    public static uint[] Get(int r, int frame)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue((r, frame), out var hit)) return hit;
            int d = (2 * r) + 1;
            var img = new uint[d * d];
            double a = frame * 2 * Math.PI / FrameCount, cos = Math.Cos(a), sin = Math.Sin(a);
            double half = r / 2.0, dot = r / 6.0;
            for (int y = -r; y <= r; y++)
            {
                for (int x = -r; x <= r; x++)
                {
                    if ((x * x) + (y * y) > r * r) continue;
                    // The point turned back by the frame's angle, so the figure turns forward.
                    double u = (x * cos) + (y * sin), v = (y * cos) - (x * sin);
                    double top = (u * u) + ((v + half) * (v + half)), bottom = (u * u) + ((v - half) * (v - half));
                    // The halves split at u = 0; the two lobes swap sides and each holds a dot of
                    // the other colour.
                    bool light = top < dot * dot ? false
                        : bottom < dot * dot ? true
                        : top < half * half ? true
                        : bottom < half * half ? false
                        : u < 0;
                    img[((y + r) * d) + x + r] = light ? Light : Red;
                }
            }
            Cache[(r, frame)] = img;
            return img;
        }
    }
}
