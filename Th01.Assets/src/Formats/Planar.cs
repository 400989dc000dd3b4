using System;
using Th01.Assets.Model;

namespace Th01.Assets.Formats;

/// <summary>
/// 4bpp planar pixel data, shared by the sprite and image formats. Bit mask 128>>i selects pixel i;
/// plane p sets bit p of the palette index.
/// </summary>
public static class Planar
{
    /// <summary>Combines one bit plane per palette bit into 4-bit indices: a result of 0..15.</summary>
    public static byte[] ToIndices(ReadOnlySpan<byte> b, ReadOnlySpan<byte> r, ReadOnlySpan<byte> g,
        ReadOnlySpan<byte> e, int widthBytes, int height)
    {
        // count is the byte count of one plane; each byte holds 8 pixels, so the result has
        // count*8 entries, e.g. 80x400 bytes give 256000 pixels.
        var count = widthBytes * height;
        if (b.Length < count || r.Length < count || g.Length < count || e.Length < count)
            throw new ArgumentException("Plane data is shorter than width x height.");
        var result = new byte[count * 8];
        for (var i = 0; i < count; i++)
            for (var x = 0; x < 8; x++)
            {
                var mask = 0x80 >> x;
                // Example: b=0x80, r=0x80, g=0, e=0 gives pixel 0 the index 1|2 = 3.
                result[i * 8 + x] = (byte)(((b[i] & mask) != 0 ? 1 : 0) | ((r[i] & mask) != 0 ? 2 : 0) |
                                           ((g[i] & mask) != 0 ? 4 : 0) | ((e[i] & mask) != 0 ? 8 : 0));
            }
        return result;
    }

    /// <summary>1-bit data for a single plane. By default 1 means the bit is set; invert it to get 1 = bit clear.</summary>
    public static byte[] ToBits(ReadOnlySpan<byte> plane, int widthBytes, int height, bool invert = false)
    {
        var count = widthBytes * height;
        if (plane.Length < count)
            throw new ArgumentException("Plane data is shorter than width x height.");
        var result = new byte[count * 8];
        for (var i = 0; i < count; i++)
            for (var x = 0; x < 8; x++)
            {
                var set = (plane[i] & (0x80 >> x)) != 0;
                // set != invert works as XOR, so invert flips every output bit.
                result[i * 8 + x] = (byte)(set != invert ? 1 : 0);
            }
        return result;
    }

    /// <summary>Reads 48 palette bytes, keeping the low 4 bits of each.</summary>
    internal static Palette4 ReadPalette(ReadOnlySpan<byte> raw48)
    {
        // raw48 must hold at least 48 bytes; a shorter span throws on indexing.
        var rgb = new byte[48];
        for (var i = 0; i < 48; i++)
            rgb[i] = (byte)(raw48[i] & 0x0F);
        return new Palette4(rgb);
    }
}
