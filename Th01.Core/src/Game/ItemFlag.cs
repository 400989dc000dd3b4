/*
 * Byte-sized item states; the two collected states jump to 99 and 100.
 */
namespace Th01.Core.Game;

public enum ItemFlag : byte
{
    Free = 0,
    Splash = 1,
    Fall = 2,
    Bounce = 3,
    Collected = 99,
    CollectedOverCap = 100,
}
