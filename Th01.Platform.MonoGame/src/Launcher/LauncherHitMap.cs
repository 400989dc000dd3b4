namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// The menu's click regions: a list of rectangles, each with the
/// <see cref="HitTarget"/> it leads to.
/// </summary>
public sealed class LauncherHitMap
{
    private readonly List<(int X, int Y, int W, int H, HitTarget Target)> _items = new();

    public int Count => _items.Count;

    public void Clear() => _items.Clear();

    /// <summary>
    /// Records a clickable rectangle. If regions overlap, the one added last
    /// wins, which is why a backdrop or panel must be added first.
    /// </summary>
    public void Add(int x, int y, int w, int h, HitTarget target) =>
        _items.Add((x, y, w, h, target));

    /// <summary>What was under the point, checked topmost first.</summary>
    public HitTarget? At(int x, int y)
    {
        // Walking backwards makes the last-added region win where rectangles overlap, so later
        // entries sit on top of earlier ones.
        for (var i = _items.Count - 1; i >= 0; i--)
        {
            var (rx, ry, rw, rh, target) = _items[i];
            // Right and bottom edges are exclusive, so a point on a shared edge belongs only to
            // the region that starts there.
            if (x >= rx && x < rx + rw && y >= ry && y < ry + rh)
            {
                return target;
            }
        }
        return null;
    }
}
