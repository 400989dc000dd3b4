using System;
using System.Collections.Generic;
using System.IO;
using Th01.Assets.Model;

namespace Th01.Assets.Formats;

/// <summary>
/// PTN sprite sheets: 32x32 planar sprites, 6 header bytes, then the 16
/// planar colors, then one 513-byte image (a 1-byte unused field, then the 4 planes) per sprite.
/// </summary>
public static class PtnSprites
{
    public const int Size = 32;
    const int HeaderSize = 6;
    const int PaletteSize = 48;
    const int PlaneBytes = Size / 8 * Size; // 128 bytes per plane
    /// <summary>
    /// 32/8*32 = 128 bytes per plane, and 1 + 4*128 = 513.
    /// </summary>
    const int ImageSize = 1 + 4 * PlaneBytes; // a 1-byte unused field, then 4 planes = 513 bytes

    public static SpriteSheet Load(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize + PaletteSize || !data[..4].SequenceEqual("HPTN"u8))
            throw new InvalidDataException("Not a PTN file (missing HPTN header).");
        // Bytes 128..255 read as negative and are rejected, so a sheet holds at most 127 images.
        var count = (sbyte)data[5]; // the image count is a signed byte
        if (count <= 0)
            throw new InvalidDataException($"PTN image count {count} is invalid.");
        if (data.Length < HeaderSize + PaletteSize + count * ImageSize)
            throw new InvalidDataException("PTN file is shorter than its image count requires.");
        var pal = Planar.ReadPalette(data.Slice(HeaderSize, PaletteSize));
        var sheets = new List<IndexedImageA>(count);
        for (var n = 0; n < count; ++n)
        {
            // The +1 skips the unused leading byte of each image.
            var plane = data.Slice(HeaderSize + PaletteSize + n * ImageSize + 1, 4 * PlaneBytes);
            var indices = Planar.ToIndices(plane[..PlaneBytes], plane.Slice(PlaneBytes, PlaneBytes),
                plane.Slice(2 * PlaneBytes, PlaneBytes), plane.Slice(3 * PlaneBytes, PlaneBytes),
                Size / 8, Size);
            // Palette color 15 is transparent.
            var bits = new byte[indices.Length];
            // The mask is 0 only for index 15 and 1 for every other color.
            for (var i = 0; i < indices.Length; ++i)
                bits[i] = (byte)(indices[i] == 15 ? 0 : 1);
            sheets.Add(new IndexedImageA(Size, Size, indices, bits, pal));
        }
        return new SpriteSheet(sheets);
    }
}
