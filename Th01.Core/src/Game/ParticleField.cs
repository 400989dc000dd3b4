/*
 * Runs up to 40 drifting particles whose entire state lives in one byte array, read and written
 * through S16 and W16 as little-endian 16-bit fields at fixed offsets. Positions are kept in
 * sixteenths of a pixel, and PixelPos shifts them down by 4. Update divides by SpawnInterval, so
 * Init must run first to set the interval to 2 and the velocity cap to 10. Each Update ticks a
 * cycle counter, spawns at most one particle from the given screen edge, then moves every live
 * particle and drops any that leave the screen.
 */
using Th01.Core.Graphics;

namespace Th01.Core.Game;

public sealed class ParticleField
{
    public const int Count = 40;
    private const int ScreenW = 640;
    private const int ScreenH = 400;
    /// <summary>
    /// Layout of the array: two shorts of settings, then four blocks of 40 shorts each (x, y, vx,
    /// vy; 80 bytes per block, so 4 + 80 = 84 and so on), then 40 alive bytes, 40 base bytes and a
    /// cycle byte, giving Size = 406.
    /// </summary>
    private const int OffInterval = 0, OffBaseMax = 2, OffX = 4, OffY = 84,
        OffVx = 164, OffVy = 244, OffAlive = 324, OffBase = 364,
        OffCycle = OffBase + Count, Size = OffCycle + 2;
    private readonly GameWorld _w;
    private readonly byte[] _m = new byte[Size];

    public ParticleField(GameWorld w) => _w = w;

    private short S16(int off) => (short)(_m[off] | (_m[off + 1] << 8));
    private void W16(int off, int v) { _m[off] = (byte)v; _m[off + 1] = (byte)(v >> 8); }

    public int SpawnInterval => S16(OffInterval);
    public int VelocityBaseMax => S16(OffBaseMax);
    public int SpawnCycle => _m[OffCycle];
    public bool Alive(int i) => _m[OffAlive + i] != 0;

    /// <summary>
    /// Raw values are in sixteenths of a pixel, so raw 1600 is pixel 100.
    /// </summary>
    public (int x, int y) PixelPos(int i) => (S16(OffX + 2 * i) >> 4, S16(OffY + 2 * i) >> 4);
    public (int x, int y) Velocity(int i) => (S16(OffVx + 2 * i), S16(OffVy + 2 * i));
    public int VelocityBase(int i) => _m[OffBase + i];
    public (int x, int y) RawPos(int i) => (S16(OffX + 2 * i), S16(OffY + 2 * i));

    public void Init()
    {
        for (int i = 0; i < Count; i++) _m[OffAlive + i] = 0;
        // Spawn interval 2 with 40 slots makes one full spawn pass take 80 frames.
        W16(OffInterval, 2);
        W16(OffBaseMax, 10);
    }

    public void Update(ParticleOrigin origin)
    {
        // The counter is a single byte that resets once it passes interval times Count. A slot is
        // tried on every interval-th tick, for example tick 6 with interval 2 selects slot 3.
        if (++_m[OffCycle] > SpawnInterval * Count) _m[OffCycle] = 0;
        if (_m[OffCycle] % SpawnInterval == 0)
        {
            int i = _m[OffCycle] / SpawnInterval;
            if (_m[OffAlive + i] == 0)
            {
                _m[OffAlive + i] = 1;
                // For a non-negative Next this gives a base of 1 to VelocityBaseMax, so 1 to 10
                // after Init.
                _m[OffBase + i] = (byte)(_w.Rng.Next() % VelocityBaseMax + 1);
                Spawn(i, origin, _m[OffBase + i]);
            }
        }
        for (int i = 0; i < Count; i++)
        {
            if (_m[OffAlive + i] == 0) continue;
            // The sum is truncated to 16 bits so it matches what W16 stores.
            int x = (short)(S16(OffX + 2 * i) + S16(OffVx + 2 * i));
            int y = (short)(S16(OffY + 2 * i) + S16(OffVy + 2 * i));
            W16(OffX + 2 * i, x); W16(OffY + 2 * i, y);
            // 6384 is 399 << 4 and 10224 is 639 << 4, the last pixel row and column in raw units.
            if (x < 0 || y > 6384 || x > 10224 || y < 0) _m[OffAlive + i] = 0;
        }
    }

    private void Spawn(int i, ParticleOrigin origin, int vb)
    {
        void X(int v) => W16(OffX + 2 * i, v);
        void Y(int v) => W16(OffY + 2 * i, v);
        void Vx(int v) => W16(OffVx + 2 * i, v);
        void Vy(int v) => W16(OffVy + 2 * i, v);
        // Even and odd slots split the start edge for diagonal origins: even slots start on the
        // top or bottom edge and odd slots on the side edge. `%` binds tighter than `<<`, so x is
        // (Next % 640) << 4.
        if (i % 2 == 0)
        {
            switch (origin)
            {
                case ParticleOrigin.Top: case ParticleOrigin.TopRight: case ParticleOrigin.TopLeft:
                    X(_w.Rng.Next() % ScreenW << 4); Y(0); break;
                case ParticleOrigin.BottomRight: case ParticleOrigin.Bottom: case ParticleOrigin.BottomLeft:
                    X(_w.Rng.Next() % ScreenW << 4); Y(6384); break;
                case ParticleOrigin.Right: case ParticleOrigin.Left:
                    X(origin == ParticleOrigin.Right ? 10224 : 0);
                    Y(_w.Rng.Next() % ScreenH << 4); break;
            }
        }
        else
        {
            switch (origin)
            {
                case ParticleOrigin.TopRight: case ParticleOrigin.Right: case ParticleOrigin.BottomRight:
                    X(10224); Y(_w.Rng.Next() % ScreenH << 4); break;
                case ParticleOrigin.BottomLeft: case ParticleOrigin.Left: case ParticleOrigin.TopLeft:
                    X(0); Y(_w.Rng.Next() % ScreenH << 4); break;
                case ParticleOrigin.Top: case ParticleOrigin.Bottom:
                    X(_w.Rng.Next() % ScreenW << 4);
                    Y(origin == ParticleOrigin.Top ? 0 : 6384); break;
            }
        }

        // Straight moves use 16 × base. Diagonals use (13, 8) × base, which is about the same
        // length: base 3 from TopRight gives vx −39, vy 24. `-vb << 4` is (−vb) × 16.
        switch (origin)
        {
            case ParticleOrigin.Top: Vy(vb << 4); Vx(0); break;
            case ParticleOrigin.TopRight: Vx(-(vb * 13)); Vy(vb * 8); break;
            case ParticleOrigin.Right: Vx(-vb << 4); Vy(0); break;
            case ParticleOrigin.BottomRight: Vx(-(vb * 13)); Vy(-vb * 8); break;
            case ParticleOrigin.Bottom: Vy(-vb << 4); Vx(0); break;
            case ParticleOrigin.BottomLeft: Vx(vb * 13); Vy(-vb * 8); break;
            case ParticleOrigin.Left: Vx(vb << 4); Vy(0); break;
            case ParticleOrigin.TopLeft: Vx(vb * 13); Vy(vb * 8); break;
        }
    }

    public void Hash(ref StateHasher h)
    {
        // Hashes the whole array as 16-bit words, which relies on Size being even.
        for (int i = 0; i < Size; i += 2) h.Add(_m[i] | (_m[i + 1] << 8));
    }
}
