using System;
using System.Collections.Generic;
using System.IO;
using Th01.Assets.Model;

namespace Th01.Assets.Formats;

/// <summary>
/// GRC sprite sheets: a "GRCG" header with width in bytes, height and image count, then from 0x40 one
/// bit plane of w*h bytes per image. The images carry no palette.
/// </summary>
public static class GrcSprites
{
    const int DataStart = 0x40;

    public static SpriteSheet Load(ReadOnlySpan<byte> data)
    {
        if (data.Length < DataStart || !data[..4].SequenceEqual("GRCG"u8))
            throw new InvalidDataException("Not a GRC file (missing GRCG header).");
        // Width and height are signed 16-bit values in machine byte order; zero or negative values
        // are rejected below.
        var w = BitConverter.ToInt16(data.Slice(0x04, 2));
        var h = BitConverter.ToInt16(data.Slice(0x06, 2));
        var count = data[0x08];
        if (w <= 0 || h <= 0 || count == 0)
            throw new InvalidDataException("GRC header has a zero dimension or image count.");
        var planeSize = w * h;
        if (data.Length < DataStart + count * planeSize)
            throw new InvalidDataException("GRC file is shorter than its header requires.");
        var sheets = new List<IndexedImageA>(count);
        for (var img = 0; img < count; ++img)
        {
            var bits = Planar.ToBits(data.Slice(DataStart + img * planeSize, planeSize), w, h);
            // The 0/1 bits serve as both indices and mask, and the clone keeps the two arrays
            // separate; the palette is null.
            sheets.Add(new IndexedImageA(w * 8, h, bits, (byte[])bits.Clone(), null));
        }
        return new SpriteSheet(sheets);
    }
}
