/*
 * Seven byte-sized pellet motion kinds, numbered zero through six.
 */
namespace Th01.Core.Game;

public enum PelletMotion : byte
{
    Regular = 0,
    Gravity = 1,
    SlingAimed = 2,
    BounceFromTopThenGravity = 3,
    FallStraightFromTopThenRegular = 4,
    Spin = 5,
    Chase = 6,
}
