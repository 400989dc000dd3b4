/*
 * Eleven byte-sized session phases with explicit values from WaitForShot (0) to HarryUp (10).
 */
namespace Th01.Core.Game;

public enum SessionPhase : byte
{
    WaitForShot = 0,
    Playing = 1,
    MissAnimation = 2,
    GameOver = 3,
    Entrance = 4,
    StageBonus = 5,
    BossEntrance = 6,
    BossDefeat = 7,
    RouteSelect = 8,
    Cleared = 9,
    HarryUp = 10,
}
