using System;
using System.Collections.Generic;
using System.IO;
using Th01.Assets.Model;

namespace Th01.Assets.Formats;

/// <summary>
/// GRZ/GRX image bundles, the game's full illustrations. A GRZ carries up to 16 GRX images, each made of
/// 640x400 planar frames with a palette and a shared RLE stream.
/// </summary>
public static class GrzImage
{
    public const int Width = 640;
    public const int Height = 400;
    /// <summary>
    /// 640/8 = 80 bytes per row, times 400 rows.
    /// </summary>
    public const int PlaneSize = Width / 8 * Height; // 32000 bytes per plane
    const int GrzHeaderSize = 96;                    // "HGRZ" + count at 0x04 + offsets at 0x08..0x48
    const int GrxHeaderSize = 0x40;

    /// <summary>Loads every image packed inside a GRZ file.</summary>
    public static IReadOnlyList<SpriteSheet> LoadGrz(ReadOnlySpan<byte> data)
    {
        if (data.Length < GrzHeaderSize || !data[..4].SequenceEqual("HGRZ"u8))
            throw new InvalidDataException("Not a GRZ file (missing HGRZ header).");
        // The count is a single byte; the cap of 16 keeps the offset table, 0x08 + 16*4 = 0x48,
        // inside the 96-byte header.
        var count = data[0x04];
        if (count > 16)
            throw new InvalidDataException("GRZ image count above 16.");
        var sheets = new List<SpriteSheet>(count);
        for (var i = 0; i < count; ++i)
        {
            var offset = BitConverter.ToInt32(data.Slice(0x08 + i * 4, 4));
            // An offset equal to the file length passes here, then fails the HGRX header check on
            // the empty slice.
            if (offset < 0 || offset > data.Length)
                throw new InvalidDataException($"GRZ image {i} offset is outside the file.");
            sheets.Add(LoadGrx(data[offset..]));
        }
        return sheets;
    }

    /// <summary>Decodes one GRX image: an "HGRX" sprite header, the RLE stream, then the planar bytes.</summary>
    public static SpriteSheet LoadGrx(ReadOnlySpan<byte> data)
    {
        if (data.Length < GrxHeaderSize || !data[..4].SequenceEqual("HGRX"u8))
            throw new InvalidDataException("Not a GRX image (missing HGRX header).");
        var frames = data[0x04];
        var rleSize = BitConverter.ToUInt16(data.Slice(0x08, 2));
        var frameSize = BitConverter.ToUInt16(data.Slice(0x0A, 2));
        if (frames < 1)
            throw new InvalidDataException("GRX has no planar stream.");
        // Example: rleSize 1000 and 2 frames of 32000 bytes need at least 64 + 1000 + 64000 =
        // 65064 bytes.
        if (data.Length < GrxHeaderSize + rleSize + frames * frameSize)
            throw new InvalidDataException("GRX is shorter than its header requires.");
        var pal = Planar.ReadPalette(data.Slice(0x10, 48));
        // Every frame is rendered from this same RLE stream and its own planar slice.
        var rle = data.Slice(GrxHeaderSize, rleSize);
        var sheets = new List<IndexedImageA>(frames);
        for (var i = 0; i < frames; ++i)
            sheets.Add(Render(rle, data.Slice(GrxHeaderSize + rleSize + i * frameSize, frameSize).ToArray(), pal));
        return new SpriteSheet(sheets);
    }

    /// <summary>
    /// Byte 0 draws one position from the planar stream, byte 1 starts a run (count, then value),
    /// and any other byte leaves the position empty. A run count of 0 keeps b at 1, so that
    /// position also stays empty.
    /// </summary>
    static IndexedImageA Render(ReadOnlySpan<byte> rle, byte[] planar, Palette4 pal)
    {
        var plane0 = new byte[PlaneSize];
        var plane1 = new byte[PlaneSize];
        var plane2 = new byte[PlaneSize];
        var plane3 = new byte[PlaneSize];
        var mask = new byte[PlaneSize];
        var rp = 0; // position in the RLE stream
        var pp = 0; // position in the planar stream
        void Put(int pos)
        {
            // Each drawn position takes 4 planar bytes, one per plane in order 0..3.
            if (pp + 4 > planar.Length)
                throw new InvalidDataException("GRX planar stream ends early.");
            plane0[pos] = planar[pp++];
            plane1[pos] = planar[pp++];
            plane2[pos] = planar[pp++];
            plane3[pos] = planar[pp++];
            // 0xFF marks all 8 pixels of this byte as drawn.
            mask[pos] = 0xFF;
        }
        for (var p = 0; p < PlaneSize; ++p)
        {
            // A stream that ends early is not an error: the remaining positions stay empty with a
            // clear mask.
            if (rp >= rle.Length) break;
            var b = rle[rp++];
            if (b == 1)
            {
                if (rp >= rle.Length) break;
                var num = rle[rp++];
                if (num != 0)
                {
                    if (rp >= rle.Length) break;
                    b = rle[rp++];
                    // The run's last position is the one below the block.
                    for (; num > 1 && p < PlaneSize; --num, ++p)
                        if (b == 0) // 0 copies the next planar bytes; anything else leaves the position empty
                            Put(p);
                    if (p >= PlaneSize) break;
                }
            }
            if (b == 0)
                Put(p);
        }
        var indices = Planar.ToIndices(plane0, plane1, plane2, plane3, Width >> 3, Height);
        // Mask bit set where planar bytes were drawn.
        var bits = Planar.ToBits(mask, Width >> 3, Height, invert: false);
        return new IndexedImageA(Width, Height, indices, bits, pal);
    }
}
