namespace Th01.Core.Graphics;

/// <summary>
/// Simple 16-colour test picture for bring-up: colour blocks, a border and a diagonal so
/// scaling and pixel-aspect issues are immediately visible.
/// </summary>
public static class TestPattern
{
    public static void Draw(Framebuffer fb)
    {
        // Bright + dim variants of the 8 PC-98 primaries.
        for (int c = 0; c < Framebuffer.ColorCount; c++)
        {
            // Bit 3 picks bright, and bits 1, 2 and 0 give red, green and blue. Bright entries
            // raise unset channels to 5, so c 10 gives 15, 5, 5.
            int level = (c & 8) != 0 ? 15 : 10;
            int r = (c & 0x2) != 0 ? level : ((c & 8) != 0 ? 5 : 0);
            int g = (c & 0x4) != 0 ? level : ((c & 8) != 0 ? 5 : 0);
            int b = (c & 0x1) != 0 ? level : ((c & 8) != 0 ? 5 : 0);
            fb.SetPalette4(c, r, g, b);
        }

        for (int c = 0; c < Framebuffer.ColorCount; c++)
            fb.FillRect((c % 8) * 80, (c / 8) * 100, 80, 100, (byte)c);

        // Border + diagonal so edges and pixel rounding are obvious.
        for (int x = 0; x < Framebuffer.Width; x++)
        {
            fb.SetPixel(x, 0, 15);
            fb.SetPixel(x, Framebuffer.Height - 1, 15);
        }
        for (int y = 0; y < Framebuffer.Height; y++)
        {
            fb.SetPixel(0, y, 15);
            fb.SetPixel(Framebuffer.Width - 1, y, 15);
        }
        for (int y = 0; y < Framebuffer.Height; y++)
            fb.SetPixel(y * Framebuffer.Width / Framebuffer.Height, y, 0);

        // All 16 colours side by side in 40-pixel bands.
        for (int g = 0; g < Framebuffer.ColorCount; g++)
            fb.FillRect(g * 40, 300, 40, 100, (byte)g);
    }
}
