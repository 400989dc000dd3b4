/*
 * Eight byte-sized text colors whose bits mix as blue=1, red=2 and green=4.
 */
namespace Th01.Core.Graphics;

public enum TextColor : byte
{
    Black = 0,
    Blue = 1,
    Red = 2,
    Magenta = 3,
    Green = 4,
    Cyan = 5,
    Yellow = 6,
    White = 7,
}
