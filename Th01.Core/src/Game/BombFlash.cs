/*
 * Two int-backed bomb flash settings: Softened (0) and Original (1).
 */
namespace Th01.Core.Game;

public enum BombFlash : int
{
    Softened = 0,
    Original = 1,
}
