/*
 * Int constants: None and Max are 0 and 26, while the ThreeX modes take the separate values 100 to
 * 104, above Max.
 */
namespace Th01.Core.Game;

/// <summary>
/// Surface-bounce orb repel modes.
/// </summary>
public static class OrbRepel
{
    public const int None = 0;
    public const int Max = 26;

    public const int ThreeXUnchanged = 100;
    public const int ThreeX4Left = 101;
    public const int ThreeX4Right = 102;
    public const int ThreeX8Right = 103;
    public const int ThreeX8Left = 104;
}
