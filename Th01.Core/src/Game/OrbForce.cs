/*
 * Four int-backed orb force kinds, numbered zero through three.
 */
namespace Th01.Core.Game;

public enum OrbForce : int
{
    BounceFromSurface = 0,
    BounceFromTop = 1,
    Shot = 2,
    Immediate = 3,
}
