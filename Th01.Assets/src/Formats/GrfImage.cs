using System;
using System.IO;
using Th01.Assets.Model;

namespace Th01.Assets.Formats;

/// <summary>GRF images: a 64-byte header, then a control-byte RLE stream decoded as a single bit plane.</summary>
public static class GrfImage
{
    const int HeaderSize = 0x40;

    /// <summary>Decodes the RLE stream into one 1-bit plane.</summary>
    public static IndexedImageA LoadFirstPlane(ReadOnlySpan<byte> data, int widthBytes = 80, int height = 66)
    {
        if (data.Length < HeaderSize || !data[..4].SequenceEqual("HGRF"u8))
            throw new InvalidDataException("Not a GRF file (missing HGRF header).");
        // The control byte at 0x05 starts a run: a count follows, then the repeated value.
        var control = data[0x05];
        var src = data[HeaderSize..];
        var size = widthBytes * height;
        var plane = new byte[size];
        var rp = 0;
        for (var i = 0; i < size; ++i)
        {
            // A short stream leaves the rest of the plane zero.
            if (rp >= src.Length) break;
            var b = src[rp++];
            if (b == control)
            {
                if (rp >= src.Length) break;
                var rep = src[rp++];
                // A count of 0 leaves b equal to the control byte, so the pair writes the control
                // value itself as a literal.
                if (rep != 0)
                {
                    if (rp >= src.Length) break;
                    b = src[rp++];
                    // The run's last copy is the write below the block.
                    for (; rep > 1 && i < size; --rep, ++i)
                        plane[i] = b;
                    if (i >= size) break;
                }
            }
            plane[i] = b;
        }
        // The plane bytes are already 8 horizontal 1-bit pixels each: no planar combination needed.
        var bits = Planar.ToBits(plane, widthBytes, height, invert: false);
        // The 0/1 bits serve as both indices and mask; the clone keeps the two arrays independent.
        // There is no palette. The default 80x66 bytes gives 640x66 pixels.
        return new IndexedImageA(widthBytes * 8, height, bits, (byte[])bits.Clone(), null);
    }
}
