namespace Th01.Core.Game;

/// <summary>
/// Angles on a 256-step circle: 0 points right and 64 points down, as screen y grows downward.
/// Every result comes from integer tables built once, so state hashes do not depend on the
/// platform's floating point.
/// </summary>
public static class AngleMath
{
    /// <summary>Sine of each step, scaled by 256 (8 fractional bits).</summary>
    private static readonly int[] SinTable = BuildSin();

    /// <summary>
    /// Arctangent of i / 256 for i in 0..256, in steps: entry 256 is 45 degrees, 32 steps.
    /// </summary>
    private static readonly int[] AtanTable = BuildAtan();

    private static int[] BuildSin()
    {
        var t = new int[256];
        for (int i = 0; i < 256; i++)
        {
            t[i] = (int)Math.Round(Math.Sin(i * Math.PI / 128) * 256);
        }
        return t;
    }

    private static int[] BuildAtan()
    {
        var t = new int[257];
        for (int i = 0; i <= 256; i++)
        {
            t[i] = (int)Math.Round(Math.Atan(i / 256.0) * 128 / Math.PI);
        }
        return t;
    }

    /// <summary>Sine of the angle, scaled by 256: Sin8(64) is 256.</summary>
    public static int Sin8(int angle) => SinTable[angle & 0xFF];

    /// <summary>Cosine of the angle, scaled by 256: Cos8(0) is 256.</summary>
    public static int Cos8(int angle) => SinTable[(angle + 64) & 0xFF];

    /// <summary>X of the point at <paramref name="radius"/> from <paramref name="center"/>.</summary>
    public static int PolarX(int center, int radius, int angle) => center + ((radius * Cos8(angle)) >> 8);

    /// <summary>Y of the point at <paramref name="radius"/> from <paramref name="center"/>.</summary>
    public static int PolarY(int center, int radius, int angle) => center + ((radius * Sin8(angle)) >> 8);

    /// <summary>
    /// The angle of the vector (x, y), 0 to 255; note that y comes first. (0, 0) gives 0.
    /// </summary>
    public static int Iatan2(int y, int x)
    {
        if (x == 0 && y == 0) return 0;
        long ax = Math.Abs((long)x), ay = Math.Abs((long)y);
        // The octant is folded onto 0..45 degrees, where the ratio indexes the table.
        int a = ay <= ax
            ? AtanTable[(int)((ay << 8) / ax)]
            : 64 - AtanTable[(int)((ax << 8) / ay)];
        if (x < 0) a = 128 - a;
        if (y < 0) a = 256 - a;
        return a & 0xFF;
    }
}
