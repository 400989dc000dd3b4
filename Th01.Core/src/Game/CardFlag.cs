/*
 * Three byte-sized card states: Alive (0), Flipping (1) and Removed (2).
 */
namespace Th01.Core.Game;

public enum CardFlag : byte
{
    Alive = 0,
    Flipping = 1,
    Removed = 2,
}
