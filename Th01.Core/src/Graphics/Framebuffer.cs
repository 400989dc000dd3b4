namespace Th01.Core.Graphics;

/// <summary>
/// PC-98 16-colour 640x400 graphics plane, modelled as one byte per pixel holding a 4-bit
/// colour index, plus an optional text layer drawn over it.
/// </summary>
public sealed class Framebuffer
{
    public const int Width = 640;
    public const int Height = 400;
    public const int ColorCount = 16;

    /// <summary>
    /// Every writer masks with 0x0f or only flips low bits, so entries stay 0..15 and index the
    /// palette directly.
    /// </summary>
    private readonly byte[] _pixels = new byte[Width * Height];
    /// <summary>
    /// All zero until SetPalette4, including the alpha byte.
    /// </summary>
    private readonly uint[] _palette = new uint[ColorCount];
    private int _scrollY;
    /// <summary>
    /// Allocated on the first text write. It holds TextColor + 1, so 0 means transparent.
    /// </summary>
    private byte[]? _text;

    /// <summary>Framebuffer pixels, index = y * 640 + x, value 0..15.</summary>
    public ReadOnlySpan<byte> Pixels => _pixels;

    /// <summary>16 entries as 0xAARRGGBB.</summary>
    public ReadOnlySpan<uint> Palette => _palette;

    public void SetPixel(int x, int y, byte color)
    {
        // The unsigned compare rejects negative and too-large coordinates in one test.
        if ((uint)x < Width && (uint)y < Height)
            _pixels[y * Width + x] = (byte)(color & 0x0f);
    }

    public void FillRect(int x, int y, int w, int h, byte color)
    {
        for (int py = Math.Max(0, y); py < Math.Min(Height, y + h); py++)
        for (int px = Math.Max(0, x); px < Math.Min(Width, x + w); px++)
            _pixels[py * Width + px] = (byte)(color & 0x0f);
    }

    /// <summary>
    /// Input components are 0..15 (PC-98 4-bit DAC); stored as 0xAARRGGBB.
    /// </summary>
    public void SetPalette4(int index, int r4, int g4, int b4)
        => _palette[index] = (uint)(0xff000000 | ((r4 * 0x11) << 16) | ((g4 * 0x11) << 8) | (b4 * 0x11));

    /// <summary>
    /// Convert the framebuffer to 0xAARRGGBB pixels, applying the vertical scroll, then the
    /// text layer over it.
    /// </summary>
    public void ToRgba(Span<uint> dest)
    {
        // Screen row y shows stored row (y + ScrollY) % 400. With ScrollY 100, the bottom 100
        // screen rows show stored rows 0..99.
        int scroll = ScrollY;
        for (int y = 0; y < Height; y++)
        {
            int src = (y + scroll) % Height * Width;
            int dst = y * Width;
            for (int x = 0; x < Width; x++)
                dest[dst + x] = _palette[_pixels[src + x]];
        }
        // Applied after the scroll, so text stays fixed on screen.
        ApplyTextLayer(dest);
    }

    /// <summary>True once any text has been drawn and not cleared since.</summary>
    public bool HasTextLayer { get; private set; }

    /// <summary>Remove all text, leaving the graphics under it.</summary>
    public void ClearTextLayer()
    {
        if (!HasTextLayer) return;
        Array.Clear(_text!);
        HasTextLayer = false;
    }

    /// <summary>
    /// The colour must be 0..7, since ApplyTextLayer uses it to index an 8-entry palette.
    /// </summary>
    public void TextFill(int x, int y, int w, int h, TextColor color)
        => TextSet(x, y, w, h, (byte)(color + 1));

    /// <summary>Punch a transparent hole, leaving the graphics under it visible.</summary>
    public void TextClear(int x, int y, int w, int h)
    {
        // Nothing to clear yet, and returning here avoids allocating the layer.
        if (!HasTextLayer) return;
        TextSet(x, y, w, h, 0);
    }

    /// <summary>Text colour at a pixel, or null where the text layer is transparent.</summary>
    public TextColor? TextAt(int x, int y)
        => _text is not null && (uint)x < Width && (uint)y < Height && _text[y * Width + x] != 0
            ? (TextColor)(_text[y * Width + x] - 1) : null;

    private void TextSet(int x, int y, int w, int h, byte value)
    {
        _text ??= new byte[Width * Height];
        for (int py = Math.Max(0, y); py < Math.Min(Height, y + h); py++)
        for (int px = Math.Max(0, x); px < Math.Min(Width, x + w); px++)
            _text[py * Width + px] = value;
        // Only non-zero writes set the flag; clearing every pixel with TextClear leaves it true.
        if (value != 0) HasTextLayer = true;
    }

    private void ApplyTextLayer(Span<uint> dest)
    {
        if (!HasTextLayer || _text == null) return;
        for (int i = 0; i < _text.Length; i++)
            if (_text[i] != 0)
                dest[i] = TextPalette[_text[i] - 1];
    }

    private static readonly uint[] TextPalette = {
        0xff000000, 0xff0000ff, 0xffff0000, 0xffff00ff,
        0xff00ff00, 0xff00ffff, 0xffffff00, 0xffffffff,
    };

    /// <summary>
    /// The double modulo keeps the value in 0..399 for negatives too, so -1 becomes 399.
    /// </summary>
    public int ScrollY { get => _scrollY; set => _scrollY = ((value % Height) + Height) % Height; }

    /// <summary>Single pixel of the framebuffer, 0 outside it.</summary>
    public byte GetPixel(int x, int y)
        => (uint)x < Width && (uint)y < Height ? _pixels[y * Width + x] : (byte)0;

    /// <summary>
    /// Palette, scroll and text layer are left as they are.
    /// </summary>
    public void Clear(byte color = 0) => Array.Fill(_pixels, (byte)(color & 0x0f));

    public void CopyFrom(Framebuffer src)
    {
        // Pixels and palette only; scroll and text layer are not copied.
        Array.Copy(src._pixels, _pixels, _pixels.Length);
        Array.Copy(src._palette, _palette, _palette.Length);
    }

    /// <summary>
    /// Pixels only, keeping this instance's palette. For surfaces resolved against a
    /// backdrop (the overlay layer) where palette indices, not colours, are the content.
    /// </summary>
    public void CopyPixelsFrom(Framebuffer src) => Array.Copy(src._pixels, _pixels, _pixels.Length);

    /// <summary>Current DAC entry, e.g. to remap another surface against this one.</summary>
    public void GetPalette4(int index, out int r4, out int g4, out int b4)
    {
        // Exact inverse of SetPalette4's scaling, e.g. 0xAA / 0x11 = 10.
        uint p = _palette[index];
        r4 = (int)((p >> 16) & 0xff) / 0x11;
        g4 = (int)((p >> 8) & 0xff) / 0x11;
        b4 = (int)(p & 0xff) / 0x11;
    }

    /// <summary>Copy a screen-space rectangle, e.g. the area a game object moved through.</summary>
    public void CopyRect(Framebuffer src, int x, int y, int w, int h)
    {
        // Source and destination use the same screen coordinates.
        if (!Clip(ref x, ref y, ref w, ref h)) return;
        for (int py = y; py < y + h; py++)
            Array.Copy(src._pixels, py * Width + x, _pixels, py * Width + x, w);
    }

    /// <summary>
    /// Like <see cref="CopyRect"/>, but with the rectangle's columns extended outward to a
    /// 16-pixel-aligned grid.
    /// </summary>
    public void CopyRectEgc16(Framebuffer src, int x, int y, int w, int h)
    {
        int r = x + w;
        int left = x & ~15;
        // & binds looser than +, so this rounds the width up. For example, x 5 with w 20 gives
        // left 0 and right 32.
        r = left + (r - left + 15 & ~15);
        CopyRect(src, left, y, r - left, h);
    }

    /// <summary>Indexed blit, bounds-clipped. When <paramref name="alpha"/> is supplied, only
    /// its non-zero pixels are copied.</summary>
    public void Blit(ReadOnlySpan<byte> pixels, int w, int h, int x, int y, ReadOnlySpan<byte> alpha = default)
    {
        if (pixels.Length < w * h) throw new ArgumentException("pixels shorter than w*h", nameof(pixels));
        // An empty alpha means every pixel is drawn.
        if (!alpha.IsEmpty && alpha.Length < w * h) throw new ArgumentException("alpha shorter than w*h", nameof(alpha));
        for (int py = 0; py < h; py++)
        {
            int dy = y + py;
            if ((uint)dy >= Height) continue;
            for (int px = 0; px < w; px++)
            {
                int dx = x + px;
                if ((uint)dx >= Width) continue;
                int i = py * w + px;
                if (!alpha.IsEmpty && alpha[i] == 0) continue;
                _pixels[dy * Width + dx] = (byte)(pixels[i] & 0x0f);
            }
        }
    }

    /// <summary>
    /// Blit where one colour index <paramref name="transparent"/> means "leave destination",
    /// so layered sprites composite instead of punching holes wherever the key pixel
    /// overlaps another element.
    /// </summary>
    public void BlitColorKey(ReadOnlySpan<byte> pixels, int w, int h, int x, int y, byte transparent = 0x0f)
    {
        if (pixels.Length < w * h) throw new ArgumentException("pixels shorter than w*h", nameof(pixels));
        for (int py = 0; py < h; py++)
        {
            int dy = y + py;
            if ((uint)dy >= Height) continue;
            for (int px = 0; px < w; px++)
            {
                int dx = x + px;
                byte si = (byte)(pixels[py * w + px] & 0x0f);
                // The key is compared after masking, so a transparent value above 15 never
                // matches.
                if ((uint)dx >= Width || si == transparent) continue;
                _pixels[dy * Width + dx] = si;
            }
        }
    }

    /// <summary>
    /// Fill through the 4-bit planes: the planes selected by <paramref name="planeMask"/> take
    /// <paramref name="color"/>'s bits, the others keep what is there.
    /// </summary>
    public void FillRectPlanes(int x, int y, int w, int h, byte color, byte planeMask)
    {
        if (!Clip(ref x, ref y, ref w, ref h)) return;
        int keep = planeMask & 0x0f;
        int fill = color & keep;
        for (int py = y; py < y + h; py++)
        for (int px = x; px < x + w; px++)
        {
            int i = py * Width + px;
            // Example: pixel 1010, mask 0011 and colour 0101 give 1001.
            _pixels[i] = (byte)((_pixels[i] & ~keep) | fill);
        }
    }

    /// <summary>
    /// Pattern fill repeating an 8-pixel period rooted at x=0.
    /// </summary>
    public void TileRect(int x, int y, int w, int h, ReadOnlySpan<byte> row8)
    {
        if (row8.Length != 8) throw new ArgumentException("tile row must have 8 colours", nameof(row8));
        if (!Clip(ref x, ref y, ref w, ref h)) return;
        for (int py = y; py < y + h; py++)
        for (int px = x; px < x + w; px++)
            _pixels[py * Width + px] = (byte)(row8[px & 7] & 0x0f);
    }

    /// <summary>Invert all 4 plane bits of a rectangle.</summary>
    public void InvertRect(int x, int y, int w, int h)
    {
        if (!Clip(ref x, ref y, ref w, ref h)) return;
        for (int py = y; py < y + h; py++)
        for (int px = x; px < x + w; px++)
            _pixels[py * Width + px] ^= 0x0f;
    }

    /// <summary>
    /// Flip the plane bits in <paramref name="planes"/> of every pixel whose entry in the
    /// full-frame <paramref name="mask"/> is non-zero.
    /// </summary>
    public void InvertPlanesWhere(ReadOnlySpan<byte> mask, byte planes)
    {
        // 640 * 400 entries, one per pixel.
        if (mask.Length != _pixels.Length)
            throw new ArgumentException("mask must cover the whole screen", nameof(mask));
        byte xor = (byte)(planes & 0x0f);
        for (int i = 0; i < _pixels.Length; i++)
            if (mask[i] != 0) _pixels[i] ^= xor;
    }

    private static bool Clip(ref int x, ref int y, ref int w, ref int h)
    {
        // Right/bottom edges against the *unclamped* origin, or a rect lying wholly off the
        // -x/-y side measures back in bounds and writes from a negative index.
        int right = Math.Min(Width, x + w), bottom = Math.Min(Height, y + h);
        x = Math.Max(0, x);
        y = Math.Max(0, y);
        // Example: x -10 with w 30 gives right 20, then x 0 and w 20. A false result means nothing
        // is visible and w or h must not be used.
        w = right - x;
        h = bottom - y;
        return w > 0 && h > 0;
    }
}
