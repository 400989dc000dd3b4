/*
 * Folds game state into a 64-bit FNV-1a style hash, one byte at a time from the lowest, so equal
 * value sequences give equal hashes.
 */
using System;

namespace Th01.Core.Game;

public struct StateHasher
{
    public ulong Value;

    public StateHasher() => Value = 14695981039346656037UL;

    public void Add(long v)
    {
        for (int i = 0; i < 8; i++)
        {
            Value = unchecked((Value ^ (byte)(v >> (i * 8))) * 1099511628211UL);
        }
    }

    public void Add(bool v) => Add(v ? 1L : 0L);

    public void Add(double v) => Add(BitConverter.DoubleToInt64Bits(v));
}
