/*
 * Byte-sized route values, with None as zero and Clear as four.
 */
namespace Th01.Core.Game;

/// <summary>The score route.</summary>
public enum ScoreRoute : byte
{
    None = 0,
    Shrine = 1,
    Makai = 2,
    Jigoku = 3,
    Clear = 4,
}
