/*
 * One bit per logical button, so several held buttons combine by OR into one ushort.
 */
using System;

namespace Th01.Core.Input;

/// <summary>
/// Logical key bitset.
/// </summary>
[Flags]
public enum GameButtons : ushort
{
    None = 0,
    Up = 0x0001,
    Down = 0x0002,
    Left = 0x0004,
    Right = 0x0008,
    Shot = 0x0010,
    Bomb = 0x0020,
    Pause = 0x0040,
    Ok = 0x0080,
    Cancel = 0x0100,
}
