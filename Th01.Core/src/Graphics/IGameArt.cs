namespace Th01.Core.Graphics;

/// <summary>
/// Access to the extracted framebuffer art sheets. Implementations are platform-specific;
/// the Core engine only declares the access pattern.
/// </summary>
public interface IGameArt
{
    int FrameCount(string sheet);
    /// <summary>
    /// The out value only means something when this returns true. NullGameArt returns false with
    /// default.
    /// </summary>
    bool TryGetFrame(string sheet, int frame, out ArtFrame art);

    /// <summary>
    /// The backdrop of the current scene, when available.
    /// </summary>
    bool TryGetBackground(out ArtFrame art) { art = default; return false; }
}
