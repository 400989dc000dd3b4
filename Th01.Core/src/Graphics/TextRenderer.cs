namespace Th01.Core.Graphics;

/// <summary>
/// Draws and measures text in a font cell by cell, with the glyph rules of the gameplay text: a
/// glyph advances by its width, and a code point the font lacks still advances the pen by 16
/// pixels above 0xFF and 8 otherwise, so Measure and DrawString always agree.
/// </summary>
public static class TextRenderer
{
    /// <summary>The pen advance of the whole string; 0 without a font.</summary>
    public static int Measure(IFontSource? font, string text)
    {
        int width = 0;
        if (font is null) return width;
        foreach (System.Text.Rune rune in text.EnumerateRunes())
        {
            width += Advance(font, rune.Value, out _);
        }
        return width;
    }

    /// <summary>
    /// Draws the string with its top left at (x, y) and returns the pen x after it. An
    /// <paramref name="extra"/> of 0 to 15 repeats every dot one pixel to the right in that colour
    /// (a bold or shadow copy, not counted in the advance); -1 draws no copy. Without a font
    /// nothing is drawn and x comes back unchanged.
    /// </summary>
    public static int DrawString(Framebuffer fb, IFontSource? font, string text, int x, int y, byte color, int extra = -1)
    {
        if (font is null) return x;
        foreach (System.Text.Rune rune in text.EnumerateRunes())
        {
            int advance = Advance(font, rune.Value, out Glyph? glyph);
            if (glyph is { } g)
            {
                ReadOnlySpan<byte> rows = g.Rows.Span;
                // Rows are packed most significant bit first and padded to whole bytes; every
                // glyph is 16 rows high.
                int bytesPerRow = (g.Width + 7) / 8;
                for (int row = 0; row < 16; row++)
                for (int b = 0; b < g.Width; b++)
                {
                    if ((rows[row * bytesPerRow + b / 8] & (0x80 >> (b & 7))) == 0) continue;
                    // The copy goes first, so the glyph's own dots stay on top of it.
                    if (extra >= 0) fb.SetPixel(x + b + 1, y + row, (byte)extra);
                    fb.SetPixel(x + b, y + row, color);
                }
            }
            x += advance;
        }
        return x;
    }

    private static int Advance(IFontSource font, int codePoint, out Glyph? glyph)
    {
        if (font.TryGetGlyph(codePoint, out Glyph g))
        {
            glyph = g;
            return g.Width;
        }
        glyph = null;
        return codePoint > 0xFF ? 16 : 8;
    }
}
