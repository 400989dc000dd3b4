namespace Th01.Core.Graphics;

/// <summary>
/// How the host scales the original 640x400 page without changing logical coordinates.
/// </summary>
public enum ScaleMode
{
    /// <summary>
    /// Integer is zero, so a default ScaleMode selects integer scaling.
    /// </summary>
    Integer = 0,
    Fit = 1,
    Stretch = 2,
}
