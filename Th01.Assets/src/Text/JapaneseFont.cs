using System;
using System.Collections.Generic;
using Th01.Core.Graphics;

namespace Th01.Assets.Text;

/// <summary>
/// The game's Japanese font: Shinonome kanji, Spleen 8×16 ASCII.
/// Always available, because both fonts ship embedded and load with no file system.
/// </summary>
public sealed class JapaneseFont : IFontSource
{
    /// <summary>
    /// Characters the fonts may lack, each mapped to a look-alike the full-width font is asked for instead.
    /// </summary>
    private static readonly Dictionary<int, int> JisAlias = new()
    {
        [0xFF0D] = 0x2212, // full-width hyphen-minus to minus sign
        [0xFF5E] = 0x301C, // full-width tilde to wave dash
        [0x2225] = 0x2016, // parallel to double vertical line
        [0xFFE0] = 0x00A2, // full-width cent sign
        [0xFFE1] = 0x00A3, // full-width pound sign
        [0xFFE2] = 0x00AC, // full-width not sign
        [0x2015] = 0x2014, // horizontal bar to em dash
    };

    private readonly IFontSource _wide;
    private readonly IFontSource _narrow;

    /// <summary>Joins a full-width font with a half-width one.</summary>
    public JapaneseFont(IFontSource wide, IFontSource narrow)
    {
        ArgumentNullException.ThrowIfNull(wide);
        ArgumentNullException.ThrowIfNull(narrow);
        _wide = wide;
        _narrow = narrow;
    }

    /// <summary>The font the game used: Shinonome 16 and Spleen 8×16.</summary>
    public static JapaneseFont CreateDefault() =>
        new(BdfFont.LoadShinonome16(), BdfFont.LoadSpleen8x16());

    /// <inheritdoc/>
    public bool TryGetGlyph(int codePoint, out Glyph glyph)
    {
        // Codes below 0x80 go to the half-width font first, so ASCII stays narrow even where the
        // full-width font also has it.
        if (codePoint < 0x80 && _narrow.TryGetGlyph(codePoint, out glyph))
        {
            return true;
        }
        // Above ASCII the full-width font is preferred, and the half-width font covers only what
        // it lacks.
        if (_wide.TryGetGlyph(codePoint, out glyph) || _narrow.TryGetGlyph(codePoint, out glyph))
        {
            return true;
        }
        // The alias is tried only after both fonts failed for the original code, and only in the
        // full-width font. An alias is never itself aliased.
        return JisAlias.TryGetValue(codePoint, out int alias) && _wide.TryGetGlyph(alias, out glyph);
    }

    /// <summary>
    /// Finds the glyph for a Shift-JIS code through the Unicode character it stands for.
    /// </summary>
    public bool TryGetSjisGlyph(ushort sjis, out Glyph glyph)
    {
        // This is set first because the short-circuit below may skip TryGetGlyph and leave glyph
        // unassigned.
        glyph = default;
        string? s = TextCodec.ToUnicode(sjis);
        // ConvertToUtf32 at index 0 joins a surrogate pair, so a character outside the BMP is
        // looked up whole. Anything after the first character is ignored.
        return s is { Length: > 0 } && TryGetGlyph(char.ConvertToUtf32(s, 0), out glyph);
    }
}
