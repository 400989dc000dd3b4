namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// The menu's toggles as one value, so a renderer can preview them.
/// </summary>
/// <param name="ShowWarning">Whether the warning is shown.</param>
/// <param name="ScreenShake">Whether the screen shakes at all.</param>
/// <param name="TitleLines">Whether the title lines are shown.</param>
/// <param name="Visuals">The visual options.</param>
public sealed record FlowOptions(
    bool ShowWarning, bool ScreenShake, bool TitleLines,
    Th01.Core.Game.VisualOptions Visuals)
{
    /// <summary>The slide effects this preview applies, derived from the toggles.</summary>
    public SlideEffects Slides => new(ScreenShake, Visuals.SoftFlashes);
}
