using Th01.Core.Input;
using Th01.Core.Rng;

namespace Th01.Core.Sim;

/// <summary>
/// Fixed-point-free placeholder world so the netcode path can be exercised end to end.
/// Deliberately draws random numbers so divergence between peers is loud rather than
/// silently identical.
/// </summary>
public sealed class DummyState
{
    /// <summary>
    /// Not readonly: IRand is a mutable struct, and Next() on a readonly field would advance a
    /// copy.
    /// </summary>
    private IRand _rng;
    private int _x = 320, _y = 200;
    private int _noise;
    private long _tick;

    public DummyState(uint seed) => _rng = new IRand(seed);

    /// <summary>Game time in whole ticks.</summary>
    public long Tick => _tick;

    public void Step(GameButtons input)
    {
        if ((input & GameButtons.Left) != 0) _x -= 4;
        if ((input & GameButtons.Right) != 0) _x += 4;
        if ((input & GameButtons.Up) != 0) _y -= 4;
        if ((input & GameButtons.Down) != 0) _y += 4;
        _x = Math.Clamp(_x, 0, 639);
        _y = Math.Clamp(_y, 0, 399);

        // Desync detection: holding Shot advances the rng and mixes its output into the hash.
        if ((input & GameButtons.Shot) != 0) _noise ^= _rng.Next();

        _tick++;
    }

    /// <summary>FNV-1a over everything that matters, for cross-platform comparison.</summary>
    public ulong Hash()
    {
        var h = new Fnv1a();
        // Seed is the live LCG state, so this covers every draw so far.
        h.Add(_rng.Seed);
        h.Add(_x);
        h.Add(_y);
        h.Add(_noise);
        h.Add(_tick);
        return h.Value;
    }

    private struct Fnv1a
    {
        public ulong Value = 0xcbf29ce484222325UL;

        public Fnv1a()
        {
        }

        /// <summary>
        /// Eight bytes, low first, taken by shifts rather than from memory, so host byte order
        /// doesn't matter. Ints are sign-extended.
        /// </summary>
        public void Add(long v)
        {
            for (int i = 0; i < 8; i++)
            {
                Value ^= (byte)(v >> (i * 8));
                Value *= 0x100000001b3UL;
            }
        }
    }
}
