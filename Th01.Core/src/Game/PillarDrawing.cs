/*
 * Draws a 32-pixel-wide pillar in one color from frames 0 (body) and 1 (cap) of the pillar sheet.
 * It returns false and draws nothing when either frame is missing or not 32 × 8. Rows are stamped
 * one at a time from the bottom upward.
 */
using Th01.Core.Graphics;

namespace Th01.Core.Game;

public static class PillarDrawing
{
    public const string Sheet = "pillar";
    public const int Width = 32;
    public const int SegmentHeight = 8;

    public static bool Draw(Framebuffer fb, IGameArt? art,
        int left, int bottom, int height, byte color)
    {
        if (art is null || !art.TryGetFrame(Sheet, 0, out var bottomFrame)
            || !art.TryGetFrame(Sheet, 1, out var topFrame)) return false;
        if (!Fits(bottomFrame) || !Fits(topFrame)) return false;

        // Rounds left down to a multiple of 8, so 37 becomes 32.
        left &= -8;
        int y = 0;
        // Height 20 gives 12 body rows cycling through the frame from its last row upward, then 8
        // cap rows, ending at bottom − 19.
        for (int i = 0; i < height - SegmentHeight; i++)
            PutRow(fb, bottomFrame, (SegmentHeight - 1) - (i % SegmentHeight), left, bottom - y++, color);
        for (int i = 0; i < SegmentHeight; i++)
            PutRow(fb, topFrame, (SegmentHeight - 1) - i, left, bottom - y++, color);
        return true;
    }

    private static bool Fits(in ArtFrame f) => f.Width == Width && f.Height == SegmentHeight;

    private static void PutRow(Framebuffer fb, in ArtFrame f, int spriteRow,
        int left, int screenY, byte color)
    {
        var a = f.Alpha.Span; var p = f.Pixels.Span;
        for (int x = 0; x < Width; x++)
        {
            int i = spriteRow * Width + x;
            // Alpha decides coverage when present; otherwise any nonzero pixel does.
            if ((a.Length > 0 ? a[i] : p[i]) != 0) fb.SetPixel(left + x, screenY, color);
        }
    }
}
