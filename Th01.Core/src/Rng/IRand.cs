namespace Th01.Core.Rng;

/// <summary>
/// A 32-bit LCG whose output is taken from bits 16..30 of the state.
/// Only deterministic gameplay should use this; anything visual gets its own randomness.
/// </summary>
public struct IRand
{
    private const uint Multiplier = 0x015a4e35;
    private uint _seed;

    public IRand(uint seed) => _seed = seed;

    public uint Seed => _seed;

    /// <summary>Next value in 0..32767.</summary>
    public int Next()
    {
        // Relies on unsigned wrap-around modulo 2^32; a checked context would throw here.
        _seed = _seed * Multiplier + 1;
        // Bits 16..30 only, giving 0..32767.
        return (int)((_seed >> 16) & 0x7fff);
    }
}
