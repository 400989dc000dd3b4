using Th01.Core.Graphics;

namespace Th01.Core.Game;

/// <summary>
/// The stage entrance banner: an optional title shown one glyph at a time,
/// then the "STAGE" label and the two-digit stage number, plus the separate
/// "HARRY" / "UP" warning. Each glyph pixel is drawn as a 16x16 cell on the
/// text plane.
/// </summary>
public static class EntranceOverlay
{
	/// <summary>
	/// The title characters, shown one at a time over the cleared text plane.
	/// </summary>
	public const string TitleChars = "東方\u2605靈異伝";

	/// <summary>
	/// Ticks per title glyph.
	/// </summary>
	public const int TitleCharTicks = 8;

	/// <summary>
	/// The title glyph run's total ticks.
	/// </summary>
	public const int TitleTicks = 48;

	/// <summary>
	/// Ticks during which the "STAGE" label is shown.
	/// </summary>
	public const int WordTicks = 35;

	/// <summary>
	/// Ticks for the stage number.
	/// </summary>
	public const int NumberTicks = 35;

	/// <summary>
	/// Total ticks of the banner after the title.
	/// </summary>
	public const int BannerTicks = 70;

	/// <summary>
	/// Ticks during which "HARRY" is shown before "UP".
	/// </summary>
	public const int HarryUpWordTicks = 27;

	private const int Dot = 16;
	private const int Top = 80;

	// Left edge of the stage number, the "UP" word and the title glyph.
	private const int KanjiLeft = 192;

	/// <summary>
	/// The banner's total ticks, including the title run when shown.
	/// </summary>
	public static int TotalTicks(bool withTitle) => BannerTicks + (withTitle ? TitleTicks : 0);

	/// <summary>
	/// Draws the banner at <paramref name="elapsed"/> >= 0 ticks in. A null
	/// font or a negative tick count draws nothing.
	/// </summary>
	public static void Draw(Framebuffer fb, IFontSource? font, int elapsed, bool withTitle, int stageNumber)
	{
		if (font is null || elapsed < 0)
			return;
		int e = elapsed;
		if (withTitle)
		{
			if (e < TitleTicks)
			{
				// e runs 0..47 here, so e / 8 picks indices 0..5, one per title character (6 × 8 =
				// 48 ticks). For example, e = 20 selects index 2, the star.
				DrawTitleChar(fb, font, TitleChars[e / TitleCharTicks]);
				return;
			}
			e -= TitleTicks;
		}
		if (e < WordTicks)
		{
			DrawAnk(fb, font, "STAGE", 0);
			return;
		}

		if (e < BannerTicks)
		{
			// The clamp keeps the number to two digits, and "00" pads it, so 7 draws as "07".
			DrawAnk(fb, font, $"{System.Math.Clamp(stageNumber, 0, 99):00}", KanjiLeft);
		}
	}

	/// <summary>
	/// The warning banner: "HARRY" for the first ticks, then "UP" at the
	/// stage number's left until tick 54.
	/// </summary>
	public static void DrawHarryUp(Framebuffer fb, IFontSource? font, int elapsed)
	{
		if (font is null || elapsed < 0)
			return;
		if (elapsed < HarryUpWordTicks)
		{
			DrawAnk(fb, font, "HARRY", 0);
			return;
		}
		// "UP" lasts as long as "HARRY" did, from tick 27 to 54.
		if (elapsed < 54)
			DrawAnk(fb, font, "UP", KanjiLeft);
	}

	/// <summary>
	/// One 16x16 title glyph: fills the text plane black, then clears the
	/// cells under the glyph's set pixels.
	/// </summary>
	private static void DrawTitleChar(Framebuffer fb, IFontSource font, char c)
	{
		if (!font.TryGetGlyph(c, out var glyph) || glyph.Width != Dot)
			return;
		fb.TextFill(0, 0, 640, 400, TextColor.Black);
		var rows = glyph.Rows.Span;
		for (int row = 0; row < Dot; row++)
		{
			for (int col = 0; col < Dot; col++)
			{
				// Each 16-pixel row is two bytes with the leftmost pixel in the high bit. For col
				// 10 that is byte row*2+1, bit 5.
				if (((rows[row * 2 + (col >> 3)] >> (7 - (col & 7))) & 1) != 0)
					fb.TextClear(KanjiLeft + col * Dot, Top + row * Dot, Dot, Dot);
			}
		}
	}

	/// <summary>
	/// Draws 8-pixel-wide glyphs from <paramref name="left"/> onward, each
	/// pixel as a red 16x16 cell. Either every glyph is resolvable or none is
	/// drawn.
	/// </summary>
	private static void DrawAnk(Framebuffer fb, IFontSource font, string text, int left)
	{
		var glyphs = new Glyph[text.Length];
		for (int i = 0; i < text.Length; i++)
		{
			// All glyphs are resolved before any drawing, so a missing glyph never leaves a partly
			// drawn word.
			if (!font.TryGetGlyph(text[i], out glyphs[i]) || glyphs[i].Width != 8)
				return;
		}
		for (int g = 0; g < glyphs.Length; g++)
		{
			var rows = glyphs[g].Rows.Span;
			for (int row = 0; row < Dot; row++)
			{
				for (int col = 0; col < 8; col++)
				{
					// One byte per row, high bit leftmost. Glyph g's column col lands at left +
					// (g*8+col)*16, so "STAGE" spans 5 × 8 × 16 = 640 pixels.
					if (((rows[row] >> (7 - col)) & 1) != 0)
						fb.TextFill(left + (g * 8 + col) * Dot, Top + row * Dot, Dot, Dot, TextColor.Red);
				}
			}
		}
	}
}
