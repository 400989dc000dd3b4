/*
 * Four byte-sized ranks in rising order, Easy (0) through Lunatic (3).
 */
namespace Th01.Core.Game;

public enum Rank : byte
{
    Easy = 0,
    Normal = 1,
    Hard = 2,
    Lunatic = 3,
}
