/*
 * Five int-backed horizontal orb velocity choices, numbered zero through four.
 */
namespace Th01.Core.Game;

public enum OrbVelocityX : int
{
    Zero = 0,
    Left4 = 1,
    Right4 = 2,
    Left8 = 3,
    Right8 = 4,
}
