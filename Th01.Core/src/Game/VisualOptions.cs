/*
 * Immutable display settings; screen shake and soft flashes start enabled.
 */
namespace Th01.Core.Game;

public sealed record VisualOptions
{
    public BombFlash BombFlash { get; init; }
    public bool ScreenShake { get; init; } = true;
    public bool SoftFlashes { get; init; } = true;
}
