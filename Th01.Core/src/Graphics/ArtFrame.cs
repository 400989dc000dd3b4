namespace Th01.Core.Graphics;

/// <summary>Framebuffer surface artwork.</summary>
/// <param name="Width">Horizontal dimension in pixels.</param>
/// <param name="Height">Vertical dimension in scanlines.</param>
/// <param name="Pixels">One palette index per pixel.</param>
/// <param name="Alpha">Non-zero entries are drawn.</param>
/// <param name="Palette">16 RGB triplets, 4 bits per channel (0..15).</param>
public readonly record struct ArtFrame(int Width, int Height, ReadOnlyMemory<byte> Pixels,
    ReadOnlyMemory<byte> Alpha, ReadOnlyMemory<byte> Palette);

/// <summary>Framebuffer composition helpers for art frames.</summary>
public static class ArtFrameExtensions
{
    /// <summary>Draws every pixel with non-zero alpha in one colour.</summary>
    public static void DrawMono(this Framebuffer fb, in ArtFrame art, int x, int y, byte color)
    {
        // Unlike Draw, this needs Alpha to hold Width * Height entries; an empty Alpha throws on
        // the first pixel.
        ReadOnlySpan<byte> alpha = art.Alpha.Span;
        for (int py = 0; py < art.Height; py++)
        for (int px = 0; px < art.Width; px++)
        {
            if (alpha[py * art.Width + px] == 0) continue;
            fb.SetPixel(x + px, y + py, color);
        }
    }

    public static void ApplyPalette(this Framebuffer fb, in ArtFrame art)
    {
        ReadOnlySpan<byte> pal = art.Palette.Span;
        // Any length other than 48 leaves the palette untouched. Values are masked to 4 bits.
        if (pal.Length != 48) return;
        for (int i = 0; i < Framebuffer.ColorCount; i++)
            fb.SetPalette4(i, pal[i * 3] & 0x0f, pal[i * 3 + 1] & 0x0f, pal[i * 3 + 2] & 0x0f);
    }

    /// <summary>
    /// An empty Alpha draws every pixel. Pixels shorter than Width * Height throws.
    /// </summary>
    public static void Draw(this Framebuffer fb, in ArtFrame art, int x, int y)
        => fb.Blit(art.Pixels.Span, art.Width, art.Height, x, y, art.Alpha.Span);
}
