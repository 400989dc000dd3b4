namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// Where a clickable element on a screen sends the player. The
/// <see cref="HitKind"/> fixes what A and B mean.
/// </summary>
/// <param name="Kind">What <paramref name="A"/> and <paramref name="B"/>
///   mean.</param>
/// <param name="A">The page, stage, tab, or row index, depending on
///   <paramref name="Kind"/>.</param>
/// <param name="B">The second value, when the kind needs one; 0 otherwise.</param>
public readonly record struct HitTarget(HitKind Kind, int A = 0, int B = 0);
