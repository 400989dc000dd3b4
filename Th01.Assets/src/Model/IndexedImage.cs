using System.Collections.Immutable;

namespace Th01.Assets.Model;

/// <summary>
/// Palette-indexed image. Pixels are one palette index each, row by row,
/// top-left first.
/// </summary>
public class IndexedImage
{
    /// <summary>Width in pixels.</summary>
    public int Width { get; }

    /// <summary>Height in pixels.</summary>
    public int Height { get; }

    /// <summary>One byte per pixel.</summary>
    public byte[] Pixels { get; }

    /// <summary>Palette, or null for images stored without one.</summary>
    public Palette4? Palette { get; }

    /// <summary>Create an image from a Width*Height byte array.</summary>
    public IndexedImage(int width, int height, byte[] pixels, Palette4? palette = null)
    {
        // Both sizes must be positive, so an image is never empty.
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }

        ArgumentNullException.ThrowIfNull(pixels);

        // Every pixel needs exactly one byte; a 4 x 3 image takes 12.
        if (pixels.Length != width * height)
        {
            throw new ArgumentException(
                $"Expected {width * height} pixels, got {pixels.Length}.", nameof(pixels));
        }

        Width = width;
        Height = height;
        // The array is kept, not copied, so the caller's later writes show up in the image.
        Pixels = pixels;
        Palette = palette;
    }
}

/// <summary>IndexedImage with one 8-bit alpha value per pixel.</summary>
public sealed class IndexedImageA : IndexedImage
{
    /// <summary>One byte per pixel.</summary>
    public byte[] Alpha { get; }

    /// <summary>Create an image with per-pixel alpha.</summary>
    public IndexedImageA(int width, int height, byte[] pixels, byte[] alpha, Palette4? palette = null)
        : base(width, height, pixels, palette)
    {
        ArgumentNullException.ThrowIfNull(alpha);

        // The base constructor has already checked pixels, so only the lengths are compared here.
        if (alpha.Length != pixels.Length)
        {
            throw new ArgumentException("Alpha must have one byte per pixel.", nameof(alpha));
        }

        Alpha = alpha;
    }
}

/// <summary>
/// 16-color palette with 4-bit values per channel.
/// </summary>
/// <remarks>New palettes start as black (0, 0, 0).</remarks>
public sealed class Palette4
{
    /// <summary>Always 16 entries.</summary>
    public const int Count = 16;

    /// <summary>Highest value a channel can store (4 bits).</summary>
    public const int MaxLevel = 15;

    /// <summary>
    /// Entry i uses bytes 3i to 3i+2 in R, G, B order; entry 2 uses bytes 6, 7 and 8.
    /// </summary>
    private readonly byte[] _rgb = new byte[Count * 3]; // 0-15 per channel.

    /// <summary>Create a black 16-entry palette.</summary>
    public Palette4()
    {
    }

    /// <summary>Create a palette from 48 bytes of 0-15 RGB triples (16 x 3).</summary>
    public Palette4(ReadOnlySpan<byte> rgb)
    {
        if (rgb.Length != _rgb.Length)
        {
            throw new ArgumentException(
                $"Palette4 needs {_rgb.Length} bytes, got {rgb.Length}.", nameof(rgb));
        }

        // Every value is checked before any copy, so bad input leaves the palette black.
        for (int c = 0; c < rgb.Length; c++)
        {
            if (rgb[c] > MaxLevel)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(rgb), $"Channel value {rgb[c]} at {c} is above 15.");
            }
        }

        rgb.CopyTo(_rgb);
    }

    /// <summary>Get entry i as 0-15 (R, G, B).</summary>
    public (byte R, byte G, byte B) this[int index]
    {
        get
        {
            // The unsigned cast turns a negative index into a large one, so one test rejects both
            // ends.
            if ((uint)index >= Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return (_rgb[index * 3], _rgb[index * 3 + 1], _rgb[index * 3 + 2]);
        }
    }

    /// <summary>Set entry i (0-15 per channel).</summary>
    public void Set(int index, byte r, byte g, byte b)
    {
        if ((uint)index >= Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // All checks run before any write, so a failed call leaves the entry unchanged.
        if (r > MaxLevel || g > MaxLevel || b > MaxLevel)
        {
            throw new ArgumentOutOfRangeException(nameof(r), "Channels are 0..15.");
        }

        _rgb[index * 3] = r;
        _rgb[index * 3 + 1] = g;
        _rgb[index * 3 + 2] = b;
    }

    /// <summary>Get entry i scaled to 0-255 (multiply by 17), for viewing.</summary>
    public (byte R, byte G, byte B) ToRgb888(int index)
    {
        (byte r, byte g, byte b) = this[index];
        // Multiplying by 17 maps 15 to 255 and 0 to 0; level 8 becomes 136.
        return ((byte)(r * 17), (byte)(g * 17), (byte)(b * 17));
    }
}
