namespace Th01.Assets.Text;

/// <summary>
/// A source of 1-bit glyph bitmaps, one byte per pixel (0 or 1), row by row.
/// </summary>
public interface IGlyphProvider
{
    /// <summary>The full-width glyph at a JIS X 0208 cell (row and column 1..94).</summary>
    /// <returns>False when this source cannot provide the glyph.</returns>
    bool TryGet(int jisRow, int jisCol, out byte[] bitmap, out int w, out int h);

    /// <summary>The half-width glyph of a single-byte code (0..255).</summary>
    /// <returns>False when this source cannot provide the glyph.</returns>
    bool TryGetAnk(int code, out byte[] bitmap, out int w, out int h);
}
