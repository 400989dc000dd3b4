using System;
using System.Linq;

namespace Th01.Core.Game;

/// <summary>
/// Per-stage card layout and obstacle codes.
/// </summary>
public sealed class StageSetup
{
    /// <summary>Card grid dimensions.</summary>
    public const int Cols = 20;
    /// <summary>
    /// 20 columns of 32 pixels give 640 pixels of width. 10 rows of 32 pixels below the 64-pixel
    /// offset span y 64 to 383.
    /// </summary>
    public const int Rows = 10;

    /// <summary>Number of stages per scene.</summary>
    public const int StagesPerScene = 5;
    /// <summary>Stage index within a scene on which the boss fight appears.</summary>
    public const int BossStage = 4;

    /// <summary>Zero-based stage index.</summary>
    public int StageId { get; init; }

    /// <summary>Route selection.</summary>
    public int Route { get; init; }
    /// <summary>Card cells.</summary>
    public required bool[,] Cards { get; init; }
    /// <summary>Obstacle codes per cell.</summary>
    public required byte[,] Obstacles { get; init; }

    /// <summary>
    /// True on the boss stage of each scene.
    /// </summary>
    public bool IsBoss => StageId % StagesPerScene == BossStage;

    /// <summary>
    /// StageObjects calls this before indexing both grids over Rows x Cols with no further checks.
    /// </summary>
    public void Validate()
    {
        if (Cards.GetLength(0) != Rows || Cards.GetLength(1) != Cols)
            throw new ArgumentException("Cards must be [10,20]");
        if (Obstacles.GetLength(0) != Rows || Obstacles.GetLength(1) != Cols)
            throw new ArgumentException("Obstacles must be [10,20]");
    }
}

/// <summary>
/// Obstacle stage codes.
/// </summary>
public static class ObstacleType
{
    /// <summary>
    /// Stage map empty cell.
    /// </summary>
    public const int None = 0;

    /// <summary>
    /// Bumper: bounces the orb away.
    /// </summary>
    public const int Bumper = 1;

    /// <summary>
    /// First turret code.
    /// </summary>
    public const int TurretFirst = 2;

    /// <summary>
    /// Last turret code.
    /// </summary>
    public const int TurretLast = 13;

    /// <summary>
    /// First "quick" turret code; these fire on a shorter cooldown.
    /// </summary>
    public const int TurretQuickFirst = 8;

    /// <summary>
    /// Card code that takes one extra flip.
    /// </summary>
    public const int Card2Flip = 14;

    /// <summary>
    /// Card code that takes two extra flips.
    /// </summary>
    public const int Card3Flip = 15;

    /// <summary>
    /// Card code that takes three extra flips.
    /// </summary>
    public const int Card4Flip = 16;

    /// <summary>
    /// Portal code: warps the orb to another portal.
    /// </summary>
    public const int Portal = 17;

    /// <summary>Bar that reflects the orb coming from above.</summary>
    public const int BarTop = 18;

    /// <summary>Bar that reflects the orb coming from below.</summary>
    public const int BarBottom = 19;

    /// <summary>Bar that reflects the orb coming from the left.</summary>
    public const int BarLeft = 20;

    /// <summary>Bar that reflects the orb coming from the right.</summary>
    public const int BarRight = 21;

    /// <summary>
    /// Code 0, the card HP codes 14..16 and any code above 21 are not obstacles, so such a byte is
    /// dropped. StageObjects uses this test both when counting and when storing, which keeps the
    /// two passes in agreement.
    /// </summary>
    public static bool IsActual(int t) =>
        t is >= Bumper and <= TurretLast or >= Portal and <= BarRight;
}
