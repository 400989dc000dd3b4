/*
 * Glyph lookup by code point; false means the source has no glyph.
 */
namespace Th01.Core.Graphics;

public interface IFontSource
{
    bool TryGetGlyph(int codePoint, out Glyph glyph);
}
