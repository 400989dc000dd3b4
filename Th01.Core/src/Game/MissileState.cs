/*
 * Three byte-sized missile states: Free (0), Moving (1) and Hit (2).
 */
namespace Th01.Core.Game;

public enum MissileState : byte
{
    Free = 0,
    Moving = 1,
    Hit = 2,
}
