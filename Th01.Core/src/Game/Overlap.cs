namespace Th01.Core.Game;

/// <summary>
/// LtGt compares strictly; with LeGe, touching edges count. For example, x1 = 0, w1 = 10, x2 = 10
/// gives x1 - x2 = -10, which only LeGe accepts.
/// </summary>
public static class Overlap
{
    /// <summary>Strict overlap of two rectangles; touching edges do not count.</summary>
    public static bool XywhXywhLtGt(
        int x1,
        int y1,
        int w1,
        int h1,
        int x2,
        int y2,
        int w2,
        int h2
    ) =>
        x1 - x2 < w2 &&
        x1 - x2 > -w1 &&
        y1 - y2 < h2 &&
        y1 - y2 > -h1;

    /// <summary>Overlap of two rectangles; touching edges count.</summary>
    public static bool XywhXywhLeGe(
        int x1,
        int y1,
        int w1,
        int h1,
        int x2,
        int y2,
        int w2,
        int h2
    ) =>
        x1 - x2 <= w2 &&
        x1 - x2 >= -w1 &&
        y1 - y2 <= h2 &&
        y1 - y2 >= -h1;

    /// <summary>Point inside a rectangle, edges included.</summary>
    public static bool XyXywhLeGe(
        int x1,
        int y1,
        int x2,
        int y2,
        int w2,
        int h2
    ) =>
        x1 >= x2 &&
        x1 <= x2 + w2 &&
        y1 >= y2 &&
        y1 <= y2 + h2;
}
