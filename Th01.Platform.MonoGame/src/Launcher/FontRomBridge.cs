namespace Th01.Platform.MonoGame.Launcher;

using System.Text;
using Th01.Assets.Text;
using Th01.Core.Graphics;

/// <summary>Exposes FONT.ROM glyphs through the port font abstraction.
/// <para>A glyph the ROM has is drawn from the ROM; anything it lacks comes from the fallback
/// font. Lookups are cached per code point.</para></summary>
public sealed class FontRomBridge : IFontSource
{
    private readonly IGlyphProvider _rom;
    private readonly IFontSource _fallback;
    /// <summary>
    /// A null value records a ROM miss, so misses are cached too and the ROM is asked only once per
    /// code point.
    /// </summary>
    private readonly Dictionary<int, Glyph?> _cache;

    public FontRomBridge(IGlyphProvider rom, IFontSource fallback)
    {
        _rom = rom;
        _fallback = fallback;
        _cache = [];
    }

    public bool TryGetGlyph(int codePoint, out Glyph glyph)
    {
        if (!_cache.TryGetValue(codePoint, out Glyph? cached))
        {
            cached = FromRom(codePoint);
            _cache[codePoint] = cached;
        }

        if (cached is { } own)
        {
            glyph = own;
            return true;
        }

        // Only the ROM result is cached; the fallback is asked again on every call for a ROM miss.
        return _fallback.TryGetGlyph(codePoint, out glyph);
    }

    /// <summary>The ROM's glyph as the renderer wants it: one bit per pixel, left to right.</summary>
    private Glyph? FromRom(int codePoint)
    {
        byte[]? bitmap;
        int w, h;
        if (codePoint is >= 32 and <= 126)
        {
            // Printable ASCII comes from the ROM's ANK set, except '\' and '~', which are left
            // to the fallback font.
            if (codePoint is 0x5C or 0x7E || !_rom.TryGetAnk(codePoint, out bitmap, out w, out h))
            {
                return null;
            }
        }
        else if (codePoint is >= 0x80 and <= 0x10FFFF and not (>= 0xD800 and <= 0xDFFF))
        {
            // Any other scalar value is looked up by its JIS X 0208 row and cell.
            Rune rune = new(codePoint);
            if (!TextCodec.TryUnicodeToJis(rune.ToString(), out int nn, out int mm)
                || !_rom.TryGet(nn, mm, out bitmap, out w, out h))
            {
                return null;
            }
        }
        else
        {
            return null;
        }

        return Pack(bitmap, w, h);
    }

    /// <summary>Packs a byte-per-pixel bitmap into one bit per pixel, most significant bit
    /// leftmost, rows top to bottom. Only 8x16 and 16x16 bitmaps are accepted.</summary>
    private static Glyph? Pack(byte[] bitmap, int w, int h)
    {
        // Other sizes are refused, so DrawText's fixed 16 rows never read past the packed data.
        if (w is not (8 or 16) || h != 16 || bitmap.Length < w * h) { return null; }
        // Bytes per row: 8 wide gives 1, 16 wide gives 2, matching DrawText's rounding.
        int stride = w / 8;
        byte[] rows = new byte[stride * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                if (bitmap[(y * w) + x] != 0) { rows[(y * stride) + (x / 8)] |= (byte)(0x80 >> (x & 7)); }
            }
        }

        return new Glyph(w, rows);
    }
}
