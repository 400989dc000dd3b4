using Th01.Core.Graphics;

namespace Th01.Core.Graphics;

/// <summary>Empty sheets, for headless tests and platforms without icon atlases yet.</summary>
public sealed class NullGameArt : IGameArt
{
    /// <summary>
    /// One shared instance serves all callers since it holds no state. Every lookup fails and
    /// FrameCount is 0.
    /// </summary>
    public static readonly NullGameArt Instance = new();

    public int FrameCount(string sheet) => 0;
    public bool TryGetFrame(string sheet, int frame, out ArtFrame art)
    {
        art = default;
        return false;
    }

    public bool TryGetBackground(out ArtFrame art)
    {
        art = default;
        return false;
    }
}
