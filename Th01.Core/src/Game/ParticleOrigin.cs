/*
 * Eight int-backed origins, numbered clockwise from Top (0) to TopLeft (7).
 */
namespace Th01.Core.Game;

public enum ParticleOrigin : int
{
    Top = 0,
    TopRight = 1,
    Right = 2,
    BottomRight = 3,
    Bottom = 4,
    BottomLeft = 5,
    Left = 6,
    TopLeft = 7,
}
