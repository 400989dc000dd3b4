using System.Security.Cryptography;
using Th01.Assets.Model;

namespace Th01.Assets.Formats;

/// <summary>
/// Fixed-width 1 bpp sprite tables that are stored inside the executable. Readers are
/// fixed-offset, so each table has to be recognised by content: <see cref="Find"/>
/// fingerprints the table with a rolling hash and verifies the digest before accepting it,
/// so a shifted or altered table surfaces here as "not found" rather than as wrong pixels.
/// </summary>
public sealed class EmbeddedSprites
{
    private sealed record Table(
        string Name, int Width, int Height, int Frames, ulong RollingHash, string Sha256)
    {
        /// <summary>
        /// Width is a multiple of eight in every entry, so the division is exact. For example,
        /// pellet is 16 / 8 = 2 bytes per row × 8 rows × 24 frames = 384 bytes.
        /// </summary>
        public int Length => (Width / 8) * Height * Frames;
    }

    /// <summary>
    /// Names are unique ignoring case, because every name becomes a key of the case-insensitive map
    /// below. Locate searches for the tables in this order.
    /// </summary>
    private static readonly Table[] Tables =
    [
        new("leaf_s", 8, 8, 1, 2989109834876873361UL,
            "160ef4a841158fa6b9305535462ed676854debc816079dea6f38ac0e83f62ddc"),
        new("leaf_l", 8, 8, 1, 15638075406890976809UL,
            "f09122d9c2c99df8b5c66e8522e15e2ab8a95e7aef6853fda4fb94d06009a276"),
        new("leaf_r", 8, 8, 1, 2809943944949752778UL,
            "4382ba7468ca054e3a346110868bb66049fb681f33b95d7158b26a8589169039"),
        new("ileave_m", 8, 8, 10, 14342868467859641304UL,
            "45848602dfdf09ec205f6108088806c7307ad8595f385604a3bb500fc8f7ccbb"),
        new("laser_s", 16, 8, 8, 11265168804213401336UL,
            "da20b6c7fc4f0a1f05dc2eaa22f6c318b271ade6fa126ee0d96fe3ee298c10af"),
        new("mousecur", 16, 16, 2, 16267042445935453119UL,
            "8bb17f01fd74d520b0d793ef82dbb419126402e449e8f0d3dddfc7329a48e660"),
        new("pellet", 16, 8, 24, 4089592762912731060UL,
            "3f6448b52bca40d373ebe00b057dff7450d94da4e5dd5f09bc15ec005b4dab96"),
        new("pellet_c", 16, 16, 2, 16377889109723578063UL,
            "e3f893baab07129101d55f0a84f0c3dc1f421eb2ce57ee180a0d710b7e1c9d54"),
        new("pillar", 32, 8, 2, 9201834110701293895UL,
            "e8ab5be2faa4e258d3103cdcc3b42a7b10e5724413fd7db882c27ac880175f90"),
        new("shape8x8", 8, 8, 7, 6158025742516384588UL,
            "887f35f600f209d93062bca726b5d6dd5630ca45de5ba56b43a5ffd8e227b0f6"),
        new("bonusbox", 8, 4, 1, 1221512358121195409UL,
            "6380312857b7395c1fe0e4a5a94d81b8d4ef5586eb02abfbd41aa28093ae3667"),
    ];

    /// <summary>
    /// Multiplier of the polynomial rolling hash: sixty-four bits of multiply-add in
    /// ordinal order from an empty accumulator.
    /// </summary>
    private const ulong Base = 0x100000001B3UL;

    /// <summary>
    /// Keys ignore case, so Has, Get and OffsetOf accept a name in any casing.
    /// </summary>
    private readonly Dictionary<string, (int Offset, SpriteSheet Sheet)> _found =
        new(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<string> KnownNames => [.. Tables.Select(t => t.Name)];

    /// <summary>Tables the build knows that this executable did not contain.</summary>
    public IReadOnlyList<string> Missing =>
        [.. Tables.Where(t => !_found.ContainsKey(t.Name)).Select(t => t.Name)];

    /// <summary>Tables that were found by content and verified by digest.</summary>
    public IReadOnlyCollection<string> Found => _found.Keys;

    /// <summary>
    /// Instances come only from Locate, so every entry in _found has passed the digest check.
    /// </summary>
    private EmbeddedSprites() { }

    public static EmbeddedSprites Locate(ReadOnlySpan<byte> exe)
    {
        var tables = new EmbeddedSprites();
        foreach (var table in Tables)
        {
            var offset = Find(exe, table);
            if (offset >= 0)
            {
                // Find only returns an offset where a full window fits, so this slice is always in
                // range.
                tables._found[table.Name] = (offset, Decode(exe.Slice(offset, table.Length), table));
            }
        }
        return tables;
    }

    public bool Has(string name) => _found.ContainsKey(name);

    /// <summary>Throws when the executable did not carry the named table.</summary>
    public int OffsetOf(string name) => Lookup(name).Offset;

    public SpriteSheet Get(string name) => Lookup(name).Sheet;

    private (int Offset, SpriteSheet Sheet) Lookup(string name)
    {
        if (_found.TryGetValue(name, out var table))
        {
            return table;
        }
        // Both cases throw KeyNotFoundException, but the message tells a known table that is
        // absent apart from a name the build has never listed.
        throw Tables.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
            ? new KeyNotFoundException(
                $"Embedded sprite table {name} was not found in this executable.")
            : new KeyNotFoundException($"{name} is not a known embedded sprite table.");
    }

    /// <summary>
    /// A window matching the table's rolling hash (recomputed from the previous window in
    /// constant time) whose bytes hash to the published digest.
    /// </summary>
    private static int Find(ReadOnlySpan<byte> exe, Table t)
    {
        var n = t.Length;
        if (exe.Length < n)
        {
            return -1;
        }
        // pow becomes Base^(n-1), which is the weight of the oldest byte in the window. All
        // arithmetic wraps modulo 2^64, and the stored hashes assume that wrapping.
        ulong pow = 1, hash = 0;
        for (var i = 1; i < n; i++)
        {
            pow *= Base;
        }
        for (var i = 0; i < n; i++)
        {
            hash = hash * Base + exe[i];
        }
        for (var offset = 0; ; offset++)
        {
            // The rolling hash is only a cheap filter. A window is accepted only when its SHA-256
            // matches too, so a hash collision is rejected rather than returned.
            if (hash == t.RollingHash
                && Convert.ToHexString(SHA256.HashData(exe.Slice(offset, n))).Equals(t.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return offset;
            }
            // The window at offset exe.Length - n has already been tested above. Past it there is
            // no next byte to roll in.
            if (offset + n >= exe.Length)
            {
                return -1;
            }
            // This drops the outgoing byte at its weight pow, shifts the rest by Base, and adds
            // the incoming byte. The sum stays consistent under wraparound.
            hash = (hash - exe[offset] * pow) * Base + exe[offset + n];
        }
    }

    /// <summary>
    /// Frames are laid out back to back, each one width/8 bytes by height rows, with no
    /// padding on any dimension in the set. Set bits are drawn pixels, so they take the
    /// image's own indices and clear bits stay transparent.
    /// </summary>
    private static SpriteSheet Decode(ReadOnlySpan<byte> data, Table t)
    {
        var rowBytes = t.Width / 8;
        // For example, laser_s is 2 × 8 = 16 bytes per frame, so frame f starts at byte 16f.
        var frameBytes = rowBytes * t.Height;
        var frames = new List<IndexedImageA>(t.Frames);
        for (var f = 0; f < t.Frames; f++)
        {
            var bits = Planar.ToBits(data.Slice(f * frameBytes, frameBytes), rowBytes, t.Height, false);
            // The clone gives the second argument its own array, so neither array shares storage
            // with the other.
            frames.Add(new IndexedImageA(t.Width, t.Height, bits, (byte[])bits.Clone(), null));
        }
        return new SpriteSheet(frames);
    }
}
