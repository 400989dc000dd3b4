/*
 * Int PTN ids grouped by use; each right-facing Miko id is its left-facing counterpart plus ten,
 * as 64 becomes 74.
 */
namespace Th01.Core.Game;

/// <summary>Logical PTN ids.</summary>
public static class PtnId
{
    public const int Orb = 3;
    public const int Shot = 1;
    public const int MikoL = 64, MikoLDash = 65, MikoLCast = 67, MikoLDashShoot = 68;
    public const int MikoR = 74, MikoRDash = 75, MikoRCast = 77, MikoRDashShoot = 78;
    public const int MissEffect = 84, MikoMiss = 86, MikoMissAlternate = 87;
}
