using System;
using System.Collections.Generic;
using System.IO;
using Th01.Assets.Model;

namespace Th01.Assets.Formats;

/// <summary>
/// BOS boss sprite sheets: a "BOSS" header with width in bytes, height and image count, the palette at
/// 0x10, and from 0x40 per image a mask plane followed by the 4 color planes.
/// </summary>
public static class BosSprites
{
    const int DataStart = 0x40;

    public static SpriteSheet Load(ReadOnlySpan<byte> data)
    {
        if (data.Length < DataStart || !data[..4].SequenceEqual("BOSS"u8))
            throw new InvalidDataException("Not a BOS file (missing BOSS header).");
        // Width is in bytes of 8 pixels; only one byte each is read for width, height and count.
        var w = data[0x04];
        var h = data[0x06];
        var count = data[0x08];
        if (w == 0 || h == 0 || count == 0)
            throw new InvalidDataException("BOS header has a zero dimension or image count.");
        var planeSize = w * h;
        // Each image takes 5 planes. Example: w=4, h=32 gives 128-byte planes, 640 bytes per image
        // and 32-pixel-wide sprites.
        if (data.Length < DataStart + count * 5 * planeSize)
            throw new InvalidDataException("BOS file is shorter than its header requires.");
        var pal = Planar.ReadPalette(data.Slice(0x10, 48));
        var sheets = new List<IndexedImageA>(count);
        for (var img = 0; img < count; ++img)
        {
            // The first plane is the mask (set bits are holes), then the four color planes.
            var raw = data.Slice(DataStart + img * 5 * planeSize, 5 * planeSize);
            // invert: true yields 1 where the mask bit is clear, so set bits become transparent.
            var mask = Planar.ToBits(raw[..planeSize], w, h, invert: true);
            var indices = Planar.ToIndices(raw.Slice(planeSize, planeSize), raw.Slice(2 * planeSize, planeSize),
                raw.Slice(3 * planeSize, planeSize), raw.Slice(4 * planeSize, planeSize), w, h);
            sheets.Add(new IndexedImageA(w * 8, h, indices, mask, pal));
        }
        return new SpriteSheet(sheets);
    }
}
