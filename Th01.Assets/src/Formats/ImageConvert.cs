using Th01.Assets.Model;

namespace Th01.Assets.Formats;

/// <summary>
/// Converts decoded assets into RGBA buffers for previewing.
/// </summary>
public static class ImageConvert
{
    /// <summary>Renders <paramref name="image"/> as tight RGBA8888.</summary>
    public static byte[] ToRgba(IndexedImage image, Palette4? fallback = null)
    {
        var pal = image.Palette ?? fallback;
        var alpha = (image as IndexedImageA)?.Alpha;
        var rgba = new byte[image.Pixels.Length * 4];

        for (var i = 0; i < image.Pixels.Length; i++)
        {
            // Only the low four bits select a colour.
            var idx = image.Pixels[i] & 0x0F;
            // Without any palette, index times 17 spreads 0-15 over grey 0-255.
            var (r, g, b) = pal is not null ? pal.ToRgb888(idx) : ((byte)(idx * 17), (byte)(idx * 17), (byte)(idx * 17));
            // With no mask every pixel is opaque. Otherwise any nonzero mask value counts as
            // opaque.
            var a = alpha is null || alpha[i] != 0;
            rgba[i * 4] = r;
            rgba[i * 4 + 1] = g;
            rgba[i * 4 + 2] = b;
            rgba[i * 4 + 3] = a ? (byte)255 : (byte)0;
        }
        return rgba;
    }

    /// <summary>
    /// Lays every frame of a sheet out in a grid, for eyeballing cut
    /// positions. Returns the width and height of the contact image and
    /// its RGBA data.
    /// </summary>
    public static (int Width, int Height, byte[] Rgba) Contact(SpriteSheet sheet, int columns, Palette4? fallback = null)
    {
        var n = sheet.Frames.Count;
        var cols = Math.Min(columns, n);
        var rows = (n + cols - 1) / cols;
        // Each cell is one frame plus a one-pixel line on its left and top, and one more line
        // closes the right and bottom. For example, 3 frames of 16x16 in 2 columns give 35x35.
        var cw = cols * (sheet.FrameWidth + 1) + 1;
        var ch = rows * (sheet.FrameHeight + 1) + 1;
        var rgba = new byte[cw * ch * 4];

        // Magenta grid lines, fully opaque.
        for (var i = 0; i < cw * ch; i++)
        {
            rgba[i * 4] = 0x60;
            rgba[i * 4 + 1] = 0;
            rgba[i * 4 + 2] = 0x60;
            rgba[i * 4 + 3] = 255;
        }

        for (var f = 0; f < n; f++)
        {
            // Each frame is read as FrameWidth by FrameHeight, so its pixels must cover at least
            // that area.
            var frame = ToRgba(sheet.Frames[f], fallback);
            var x0 = 1 + ((f % cols) * (sheet.FrameWidth + 1));
            var y0 = 1 + ((f / cols) * (sheet.FrameHeight + 1));
            for (var y = 0; y < sheet.FrameHeight; y++)
            {
                for (var x = 0; x < sheet.FrameWidth; x++)
                {
                    var si = ((y * sheet.FrameWidth) + x) * 4;
                    var di = (((y0 + y) * cw) + x0 + x) * 4;
                    // Transparent pixels are skipped so the grid colour shows through.
                    if (frame[si + 3] == 0) continue;
                    Array.Copy(frame, si, rgba, di, 4);
                }
            }
        }
        return (cw, ch, rgba);
    }
}
