namespace Th01.Core.Game;

/// <summary>
/// Original 0-based bounds of the 640x336 gameplay field inside the 640x400
/// surface.
/// </summary>
public static class Playfield
{
    public const int Left = 0;
    /// <summary>
    /// Top 64 plus Height 336 gives Bottom 400. Right and Bottom are exclusive edges.
    /// </summary>
    public const int Top = 64;
    public const int Right = 640;
    public const int Bottom = 400;
    public const int Width = 640;
    public const int Height = 336;
    public const int CenterX = 320;

    // Player.
    public const int PlayerW = 32, PlayerH = 32;
    /// <summary>
    /// PlayerLeftMax is Width minus PlayerW: 640 - 32 = 608, which keeps the whole sprite inside
    /// the field.
    /// </summary>
    public const int PlayerLeftMin = 0, PlayerLeftMax = 608;
    public const int PlayerLeftStart = 304;
    public const int PlayerMissInvincibilityFrames = 150;
    /// <summary>
    /// PlayerTop is Bottom minus PlayerH: 400 - 32 = 368.
    /// </summary>
    public const int PlayerTop = 368;

    // Orb.
    public const int OrbW = 32, OrbH = 32;
    public const int OrbLeftMin = 0, OrbLeftMax = 608;
    public const int OrbTopMin = 64, OrbTopMax = 368;
    public const int OrbLeftStart = 600, OrbTopStart = 280;

    // Lives / bombs held.
    public const int LivesMax = 6, BombsMax = 5;
}
