namespace Th01.Platform.MonoGame.Launcher;

using System;
using System.Text;
using Th01.Core.Graphics;

/// <summary>A 32-bit-per-pixel ARGB buffer with just enough drawing primitives for the launcher.
/// <para>The launcher draws into this canvas and the renderer uploads it as one texture.
/// Everything here is plain integer arithmetic.</para></summary>
public sealed class LauncherCanvas
{
    public const int Width = 1280;
    public const int Height = 720;

    public uint[] Pixels { get; } = new uint[Width * Height];

    /// <summary>Copy a pre-built image over the canvas.</summary>
    public void CopyFrom(uint[] source) => Array.Copy(source, Pixels, Pixels.Length);

    /// <summary>The colour stored at a point.</summary>
    public uint Get(int x, int y) => Pixels[(y * Width) + x];

    /// <summary>One pixel, clipped against the canvas and blended at <paramref name="alpha"/>.</summary>
    public void Put(int x, int y, uint color, int alpha = 255)
    {
        // The unsigned casts turn negative coordinates into huge values, so one compare per axis
        // clips both edges. An alpha of zero or less draws nothing.
        if ((uint)x >= Width || (uint)y >= Height || alpha <= 0) { return; }
        ref uint px = ref Pixels[(y * Width) + x];
        // At full alpha the result is always opaque, whatever alpha byte the colour carried.
        if (alpha >= 255) { px = 0xFF000000u | color; return; }
        px = Mix(px, color, alpha);
    }

    /// <summary>Source over destination: every colour here is ARGB, 0..255.</summary>
    public static uint Mix(uint dst, uint src, int alpha)
    {
        // Integer blend that truncates and always returns an opaque colour. With src red 255, dst
        // red 0 and alpha 128, red becomes 255 * 128 / 255 = 128.
        int inv = 255 - alpha;
        uint r = (uint)((((src >> 16) & 0xFF) * alpha + ((dst >> 16) & 0xFF) * inv) / 255);
        uint g = (uint)((((src >> 8) & 0xFF) * alpha + ((dst >> 8) & 0xFF) * inv) / 255);
        uint b = (uint)(((src & 0xFF) * alpha + (dst & 0xFF) * inv) / 255);
        return 0xFF000000u | (r << 16) | (g << 8) | b;
    }

    public void FillRect(int x, int y, int w, int h, uint color, int alpha = 255)
    {
        // Clamp to the canvas. A zero or negative width or height leaves the loops empty.
        int x0 = Math.Max(x, 0), y0 = Math.Max(y, 0);
        int x1 = Math.Min(x + w, Width), y1 = Math.Min(y + h, Height);
        for (int yy = y0; yy < y1; yy++)
        {
            for (int xx = x0; xx < x1; xx++) { Put(xx, yy, color, alpha); }
        }
    }

    public void StrokeRect(int x, int y, int w, int h, int thick, uint color, int alpha = 255)
    {
        // Top and bottom take the full width. The sides fill only the span between them, so no
        // corner is blended twice when alpha is below 255.
        FillRect(x, y, w, thick, color, alpha);
        FillRect(x, y + h - thick, w, thick, color, alpha);
        FillRect(x, y + thick, thick, h - (2 * thick), color, alpha);
        FillRect(x + w - thick, y + thick, thick, h - (2 * thick), color, alpha);
    }

    /// <summary>A dashed frame; <c>dash</c> is both the length of a dash and of the gap after it,
    /// in pixels.</summary>
    public void DashedRect(int x, int y, int w, int h, int thick, uint color, int dash = 6)
    {
        // Step over a dash and its gap. Math.Min trims the last dash: with w = 20 and dash = 6,
        // dashes cover 0..5 and 12..17.
        for (int i = 0; i < w; i += 2 * dash)
        {
            FillRect(x + i, y, Math.Min(dash, w - i), thick, color);
            FillRect(x + i, y + h - thick, Math.Min(dash, w - i), thick, color);
        }
        for (int i = 0; i < h; i += 2 * dash)
        {
            FillRect(x, y + i, thick, Math.Min(dash, h - i), color);
            FillRect(x + w - thick, y + i, thick, Math.Min(dash, h - i), color);
        }
    }

    /// <summary>A filled circle; <paramref name="thick"/> &gt; 0 strokes only the rim at that
    /// thickness.</summary>
    public void Circle(int cx, int cy, int r, uint color, int thick = 0)
    {
        for (int y = -r; y <= r; y++)
        {
            for (int x = -r; x <= r; x++)
            {
                int d2 = (x * x) + (y * y);
                if (d2 > r * r) { continue; }
                // With a rim, only points where (r - thick)^2 <= d2 <= r^2 are kept. For r = 10
                // and thick = 2 that is 64..100.
                if (thick > 0 && d2 < (r - thick) * (r - thick)) { continue; }
                Put(cx + x, cy + y, color);
            }
        }
    }

    /// <summary>An orb centred on (<paramref name="cx"/>, <paramref name="cy"/>), taken from
    /// <see cref="OrbFrames"/> at <paramref name="frame"/>.
    /// <para><paramref name="outline"/> &gt; 0 puts a dark ring of that many pixels around it.</para></summary>
    public void YinYang(int cx, int cy, int r, int outline = 0, int frame = 0)
    {
        // The ring is drawn first, one outline larger, so the orb covers its middle.
        if (outline > 0) { Circle(cx, cy, r + outline, 0xFF080616u); }
        uint[] img = OrbFrames.Get(r, frame);
        // The orb image is a (2r + 1)-square, row-major.
        int d = (2 * r) + 1;
        for (int yy = 0; yy < d; yy++)
        {
            for (int xx = 0; xx < d; xx++)
            {
                uint ink = img[(yy * d) + xx];
                // Zero is transparent in the orb image.
                if (ink == 0) { continue; }
                Put(cx - r + xx, cy - r + yy, ink);
            }
        }
    }

    /// <summary>How many pixels wide <paramref name="text"/> is at this scale and spacing, the
    /// way <see cref="DrawText"/> advances; a glyph the font lacks counts as eight wide.</summary>
    public static int MeasureText(IFontSource font, string text, int scale = 1, int spacing = 0)
    {
        int x = 0;
        foreach (Rune rune in text.EnumerateRunes())
        {
            // The advance must match DrawText's: glyph width times scale plus spacing, or eight
            // for a missing glyph.
            x += (font.TryGetGlyph(rune.Value, out Glyph glyph) ? glyph.Width : 8) * scale + spacing;
        }

        return x;
    }

    /// <summary>Render 16-row text at an integer scale; returns the right edge.</summary>
    public int DrawText(IFontSource font, string text, int x, int y, uint color,
        int scale = 1, int spacing = 0, int alpha = 255)
    {
        foreach (Rune rune in text.EnumerateRunes())
        {
            if (!font.TryGetGlyph(rune.Value, out Glyph glyph)) { x += 8 * scale + spacing; continue; }
            // Bytes per glyph row, rounded up: width 8 gives 1, 12 and 16 give 2.
            int stride = (glyph.Width + 7) / 8;
            ReadOnlySpan<byte> rows = glyph.Rows.Span;
            // Always 16 rows, so a glyph's Rows must hold at least 16 * stride bytes.
            for (int row = 0; row < 16; row++)
            {
                for (int col = 0; col < glyph.Width; col++)
                {
                    // Bits run most significant first, left to right.
                    if ((rows[(row * stride) + (col >> 3)] & (0x80 >> (col & 7))) == 0) { continue; }
                    FillRect(x + (col * scale), y + (row * scale), scale, scale, color, alpha);
                }
            }

            x += (glyph.Width * scale) + spacing;
        }

        return x;
    }

    /// <summary>Text with a drop shadow: the shadow is drawn first, <paramref name="offset"/>
    /// pixels right and down, then the text over it.</summary>
    public void DrawTextShadow(IFontSource font, string text, int x, int y,
        uint color, uint shadow, int offset, int scale = 1, int spacing = 0)
    {
        // The shadow goes first so the text overdraws it where they overlap.
        DrawText(font, text, x + offset, y + offset, shadow, scale, spacing);
        DrawText(font, text, x, y, color, scale, spacing);
    }

    /// <summary>A scanline filter: every third row, counted from the bottom, gets a 31/255 black
    /// over it.</summary>
    public void Scanlines()
    {
        for (int y = 0; y < Height; y++)
        {
            // 719 is Height - 1, so the bottom row is always darkened, then every third row
            // upward.
            if ((719 - y) % 3 != 0) { continue; }
            int row = y * Width;
            // Each channel becomes (c * 224) / 255.
            for (int x = 0; x < Width; x++) { Pixels[row + x] = Mix(Pixels[row + x], 0xFF000000, 31); }
        }
    }

    /// <summary>ARGB to RGBA for the renderer's texture upload.</summary>
    public void ToRgba(uint[] destination)
    {
        for (int i = 0; i < Pixels.Length; i++)
        {
            uint p = Pixels[i];

            // ARGB -> RGBA
            destination[i] = (p & 0xFF00FF00u) | ((p & 0xFF) << 16) | ((p >> 16) & 0xFF);
        }
    }
}
