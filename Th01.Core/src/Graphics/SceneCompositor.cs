namespace Th01.Core.Graphics;

/// <summary>
/// Puts an overlay surface over a backdrop: the overlay's palette entries are mapped to the
/// backdrop's nearest colours by squared RGB distance, and overlay index 0 is transparent.
/// </summary>
public static class SceneCompositor
{
    public static int NearestColor(Framebuffer palette, int r4, int g4, int b4)
    {
        int best = 0, bestDist = int.MaxValue;
        for (int i = 0; i < Framebuffer.ColorCount; i++)
        {
            palette.GetPalette4(i, out int r, out int g, out int b);
            int d = (r - r4) * (r - r4) + (g - g4) * (g - g4) + (b - b4) * (b - b4);
            // Strict less-than, so ties go to the lowest index. The largest distance is 3 * 225 =
            // 675.
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return best;
    }

    public static void Compose(Framebuffer target, Framebuffer background, Framebuffer overlay)
    {
        // Also takes the background palette, which the remap below targets.
        target.CopyFrom(background);

        // Built once per call, so the per-pixel work is a table lookup.
        Span<byte> remap = stackalloc byte[Framebuffer.ColorCount];
        for (int i = 0; i < remap.Length; i++)
        {
            overlay.GetPalette4(i, out int r, out int g, out int b);
            remap[i] = (byte)NearestColor(background, r, g, b);
        }

        var px = overlay.Pixels;
        for (int y = 0; y < Framebuffer.Height; y++)
        for (int x = 0; x < Framebuffer.Width; x++)
        {
            byte v = px[y * Framebuffer.Width + x];
            // Overlay index 0 is skipped whatever colour it has. The overlay's scroll and text
            // layer are not read.
            if (v != 0) target.SetPixel(x, y, remap[v]);
        }
    }

    /// <summary>
    /// A centred box holding the given lines, drawn in the palette's nearest white on its
    /// nearest black.
    /// </summary>
    public static void DrawMessage(Framebuffer fb, IFontSource font, params string[] lines)
    {
        byte frame = (byte)NearestColor(fb, 0, 0, 0);
        byte wash = (byte)NearestColor(fb, 15, 15, 15);

        int width = 0;
        foreach (string line in lines) width = Math.Max(width, TextRenderer.Measure(font, line));
        const int pad = 16, lineH = 20;
        int h = lines.Length * lineH + pad, w = width + 32;
        int x = (Framebuffer.Width - w) / 2, y = (Framebuffer.Height - h) / 2;

        // The wash rectangle goes first, then the frame fill inside it, leaving a 2-pixel border.
        fb.FillRect(x - 2, y - 2, w + 4, h + 4, wash);
        fb.FillRect(x, y, w, h, frame);

        for (int i = 0; i < lines.Length; i++)
        {
            int lw = TextRenderer.Measure(font, lines[i]);
            TextRenderer.DrawString(fb, font, lines[i], (Framebuffer.Width - lw) / 2, y + 8 + i * lineH, wash);
        }
    }
}
