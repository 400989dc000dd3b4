/*
 * Byte-sized player sprite kinds: None as zero, plus three others.
 */
namespace Th01.Core.Game;

public enum PlayerSpriteKind : byte
{
    None = 0,
    Ptn32 = 1,
    Bos48x48 = 2,
    Bos48x32 = 3,
}
