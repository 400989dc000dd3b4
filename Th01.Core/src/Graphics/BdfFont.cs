/*
 * Turns BDF font text into a table of 1-bit glyph cells keyed by code point, each cell as wide as
 * the font's bounding box and 16 rows tall. Parse reads line by line and carries the font box and
 * the current glyph's ENCODING and BBX values across lines. Between BITMAP and ENDCHAR, every line
 * is taken as one hex row of bitmap data. At ENDCHAR, Build places those rows into the cell. Both
 * loaders read an embedded resource and pass it to Parse.
 */
using System.Globalization;

namespace Th01.Core.Graphics;

/// <summary>
/// Reader for BDF bitmap fonts, restricted to cells the engine can blit directly: the
/// font's bounding box must be 8 or 16 wide and 16 tall, which covers both ASCII and
/// JIS X 0208 CJK.
/// </summary>
public sealed class BdfFont : IFontSource
{
    private readonly Dictionary<int, Glyph> _glyphs = new();

    public int GlyphCount => _glyphs.Count;

    public bool TryGetGlyph(int codePoint, out Glyph glyph) => _glyphs.TryGetValue(codePoint, out glyph!);

    public static BdfFont LoadSpleen8x16()
    {
        using Stream stream = typeof(BdfFont).Assembly.GetManifestResourceStream("Th01.Core.Fonts.spleen-8x16.bdf")
            ?? throw new InvalidOperationException("Embedded Spleen font resource is missing.");
        return Parse(new StreamReader(stream));
    }

    public static BdfFont LoadShinonome16()
    {
        using Stream stream = typeof(BdfFont).Assembly.GetManifestResourceStream("Th01.Core.Fonts.shinonome-16.bdf")
            ?? throw new InvalidOperationException("Embedded Shinonome font resource is missing.");
        return Parse(new StreamReader(stream));
    }

    public static BdfFont Parse(TextReader reader)
    {
        var font = new BdfFont();
        // These defaults apply if no FONTBOUNDINGBOX line appears: an 8x16 cell whose bottom row
        // sits 4 rows below the baseline.
        int cellW = 8, cellH = 16, fbbX = 0, fbbY = -4;
        int encoding = -1, w = 0, h = 0, x = 0, y = 0;
        List<byte[]>? rows = null;

        for (string? line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            // A non-null rows list means the reader is inside a BITMAP block, so the line is hex
            // data and not a keyword.
            if (rows != null && line != "ENDCHAR")
            {
                if (line != "BITMAP") rows.Add(Convert.FromHexString(line.Trim()));
                continue;
            }

            string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0) continue;
            switch (f[0])
            {
                case "FONTBOUNDINGBOX":
                    cellW = Int(f[1]); cellH = Int(f[2]); fbbX = Int(f[3]); fbbY = Int(f[4]);
                    if ((cellW is not (8 or 16)) || cellH != 16)
                        throw new FormatException($"Unsupported font size {cellW}x{cellH}; need 8x16 or 16x16.");
                    break;
                case "STARTCHAR":
                    encoding = -1;
                    break;
                case "ENCODING":
                    encoding = Int(f[1]);
                    break;
                case "BBX":
                    w = Int(f[1]); h = Int(f[2]); x = Int(f[3]); y = Int(f[4]);
                    break;
                case "BITMAP":
                    rows = new List<byte[]>();
                    break;
                case "ENDCHAR":
                    // A glyph left at encoding -1, which is reset at each STARTCHAR, is dropped. A
                    // repeated encoding replaces the earlier glyph.
                    if (rows != null && encoding >= 0)
                        font._glyphs[encoding] = Build(rows, cellW, cellH, fbbX, fbbY, w, h, x, y);
                    rows = null;
                    break;
            }
        }

        return font;
    }

    private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Glyphs come with bounding boxes of their own; their column and row offsets,
    /// relative to the font's, are what place the glyph bitmap inside its cell.
    /// </summary>
    private static Glyph Build(List<byte[]> src, int cellW, int cellH, int fbbX, int fbbY, int w, int h, int x, int y)
    {
        int cellStride = cellW / 8;
        byte[] pixels = new byte[cellH * cellStride];
        // This is the cell row for the glyph's top row. The cell's top lies cellH + fbbY rows
        // above the baseline, and the glyph's top lies y + h above it. For example, fbbY -4, y -2
        // and h 10 give 16 - 4 - 8 = 4.
        int first = cellH + fbbY - (y + h);

        for (int r = 0; r < h && r < src.Count; r++)
        {
            int dy = first + r;
            // The unsigned compare also rejects negative rows, so rows that fall outside the cell
            // are skipped.
            if ((uint)dy >= (uint)cellH) continue;
            for (int c = 0; c < w; c++)
            {
                if ((src[r][c / 8] & (0x80 >> (c & 7))) == 0) continue;
                int dx = x - fbbX + c;
                if ((uint)dx >= (uint)cellW) continue;
                // Pixels are packed MSB-first, with cellStride bytes per row: 1 for an 8-wide
                // cell, 2 for a 16-wide cell.
                pixels[dy * cellStride + dx / 8] |= (byte)(0x80 >> (dx & 7));
            }
        }

        return new Glyph(cellW, pixels);
    }
}
