/*
 * Decodes 4-bit indexed .grp sprites. Load checks the signature and header, then reads big-endian
 * size fields and a 48-byte palette. Decode reads the pixel stream most significant bit first
 * through Bits, writing one byte per pixel. It alternates pairs of literal pixels, coded as ranks
 * in a move-to-front table kept for each previous colour, with blocks of copies from earlier
 * pixels. WithColorKey adds a transparency mask to a decoded image.
 */
using Th01.Assets.Model;

namespace Th01.Assets.Formats;

/// <summary>
/// Loads <c>.grp</c> sprites.
/// </summary>
public static class GrpImage
{
    /// <summary>
    /// The colour key nearly every sprite uses.
    /// </summary>
    public const int ColorKey = 15;

    /// <summary>Maximum accepted dimension of an image.</summary>
    private const int MaxDimension = 4096;

    /// <summary>Maximum number of padding zero bytes accepted after decoding.</summary>
    private const int MaxPadding = 4;

    /// <summary>
    /// Wraps <paramref name="image"/> with a per-pixel mask marking every
    /// <paramref name="colorKey"/> pixel transparent.
    /// </summary>
    public static IndexedImageA WithColorKey(IndexedImage image, int colorKey = ColorKey)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The mask holds 0 where the pixel equals the key and 1 elsewhere, one byte per pixel in
        // pixel order.
        var alpha = new byte[image.Pixels.Length];
        for (var i = 0; i < alpha.Length; i++)
        {
            alpha[i] = (byte)(image.Pixels[i] == colorKey ? 0 : 1);
        }
        return new IndexedImageA(image.Width, image.Height, image.Pixels, alpha, image.Palette);
    }

    /// <summary>Loads a .grp from <paramref name="s"/>.</summary>
    public static IndexedImage Load(Stream s)
    {
        ArgumentNullException.ThrowIfNull(s);
        using var ms = new MemoryStream();
        // Buffers everything from the stream's current position to its end, so the span overload
        // sees the whole file.
        s.CopyTo(ms);
        return Load(ms.ToArray());
    }

    /// <summary>Decodes a .grp from memory.</summary>
    public static IndexedImage Load(ReadOnlySpan<byte> data)
    {
        var pos = 0;

        if (data.Length < 2 || (data[0] != (byte)'Z' || data[1] != (byte)'N') && (data[0] != (byte)'P' || data[1] != (byte)'i'))
        {
            throw new InvalidDataException("Not a GRP file (missing ZN signature).");
        }
        pos = 2;

        // The header text runs up to the first 0x1A byte; with none, pos lands past the end and
        // the truncation check below throws.
        pos = data.Slice(pos).IndexOf((byte)0x1A) is var marker and >= 0 ? pos + marker : data.Length;
        pos++;                  // the 0x1A marker
        // Covers the 4 skipped bytes, the depth byte, 4 more skipped bytes and the 2-byte comment
        // length.
        if (pos + 5 + 4 + 2 > data.Length) throw new InvalidDataException("GRP header is truncated.");

        pos += 4;
        var depth = data[pos++];
        if (depth != 4) throw new InvalidDataException($"GRP bit depth {depth} is not supported (expected 4).");

        pos += 4;
        // Header words are big-endian: bytes 0x00 0x05 give a 5-byte comment that is skipped
        // whole.
        var commentLen = (data[pos] << 8) | data[pos + 1];
        pos += 2 + commentLen;
        if (pos + 4 + 48 > data.Length) throw new InvalidDataException("GRP header is truncated.");

        var width = (data[pos] << 8) | data[pos + 1];
        var height = (data[pos + 2] << 8) | data[pos + 3];
        pos += 4;
        if (width <= 0 || height <= 0 || width > MaxDimension || height > MaxDimension)
        {
            throw new InvalidDataException($"GRP size {width}x{height} is invalid.");
        }

        var palette = Planar.ReadPalette(data.Slice(pos, 48));
        pos += 48;

        var pixels = Decode(data[pos..], width, height);
        return new IndexedImage(width, height, pixels, palette);
    }

    private static byte[] Decode(ReadOnlySpan<byte> data, int w, int h)
    {
        var total = w * h;
        var o = new byte[total];
        // Rank 0 starts as the previous colour itself and rank i as that colour minus i mod 16, so
        // for prev 3 the ranks begin 3, 2, 1, 0, 15.
        var delta = new byte[16, 16];               // one prediction context per (prev, rank)
        for (var p = 0; p < 16; p++)
        {
            for (var i = 0; i < 16; i++)
            {
                delta[p, i] = (byte)((16 + p - i) % 16);
            }
        }

        var bits = new Bits(data.ToArray());
        var pos = 0;
        var prev = 0;
        var firstRepeat = true;

        void DecodePixel()
        {
            int rank;
            // Prefix code for the rank: 1x gives 0-1, 00x gives 2-3, 010xx gives 4-7 and 011xxx
            // gives 8-15.
            if (bits.Bit() == 1) rank = bits.Bit();
            else if (bits.Bit() == 0) rank = 2 + bits.Bit();
            else if (bits.Bit() == 0) rank = 4 + bits.Read(2);
            else rank = 8 + bits.Read(3);

            var pixel = delta[prev, rank];
            // The chosen colour moves to rank 0 and the ranks above it shift down one, so recently
            // used colours get shorter codes.
            for (var k = rank; k > 0; k--)
            {
                delta[prev, k] = delta[prev, k - 1];
            }
            delta[prev, 0] = pixel;

            o[pos++] = pixel;
            prev = pixel;
        }

        int VarIntCount()
        {
            var shift = 0;
            while (bits.Bit() == 1)
            {
                shift++;
                if (shift > 24) throw new InvalidDataException("GRP run length is invalid.");
            }
            // A unary run of 1 bits sets how many raw bits follow: 110 then 01 gives 4 + 1 = 5
            // pairs; the smallest count is 1.
            return (1 << shift) + bits.Read(shift);
        }

        int VarCmd()
        {
            // Source codes: 00 gives 0, 01 gives 1, 10 gives 2, 110 gives 3 and 111 gives 4,
            // matching the cases in CopySource.
            if (bits.Bit() == 0) return bits.Bit() != 0 ? 1 : 0;
            if (bits.Bit() == 0) return 2;
            if (bits.Bit() != 0) return 4;
            return 3;
        }

        void DecodeRuns()
        {
            var source = VarCmd();
            while (true)
            {
                var count = VarIntCount() * 2;
                if (firstRepeat)
                {
                    // Only the first run of the first block is one pair shorter, so it may copy
                    // nothing.
                    count -= 2;
                    firstRepeat = false;
                }
                count = Math.Min(count, total - pos);

                // Source 0 copies from 2 pixels back, or 4 when the last two pixels differ, so a
                // repeating pair pattern continues.
                var copyFromAbove = pos >= 4 && o[pos - 1] != o[pos - 2];
                var back = copyFromAbove ? 4 : 2;

                for (var i = 0; i < count; i++)
                {
                    o[pos] = CopySource(o, pos, w, source, back);
                    pos++;
                }
                prev = pos > 0 ? o[pos - 1] : 0;

                if (pos >= total) break;

                var next = VarCmd();
                // Repeating the current source code ends the block; a different code starts
                // another run with that source.
                if (next == source) break;
                source = next;
            }
        }

        // The stream opens with two literal pixels and a run block; after that each literal pair
        // is followed by a flag bit, where 0 means a run block follows.
        for (var i = 0; i < 2; i++) DecodePixel();
        DecodeRuns();

        while (pos < total)
        {
            for (var i = 0; i < 2 && pos < total; i++) DecodePixel();
            if (pos >= total) break;

            if (bits.Bit() != 1) DecodeRuns();
        }

        // Up to four zero bytes may follow the bits used; anything else throws.
        for (var i = bits.BytesUsed; i < bits.Length; i++)
        {
            if (i - bits.BytesUsed >= MaxPadding || data[i] != 0)
            {
                throw new InvalidDataException($"GRP has {bits.Length - bits.BytesUsed} unexpected byte(s) after the image.");
            }
        }

        return o;
    }

    private static byte CopySource(byte[] o, int pos, int w, int location, int back)
    {
        var at = location switch
        {
            0 => pos - back,
            1 => pos - w,
            2 => pos - (2 * w),
            3 => pos - w + 1,
            _ => pos - w - 1,
        };
        if (at >= 0) return o[at];

        var parity = pos & 1;
        // Before the image start, the first two pixels read as 0 and later ones fall back to pixel
        // 0 or 1 by parity, flipped for sources 3 and 4.
        if (pos < 2) return 0;
        return o[location >= 3 ? 1 - parity : parity];
    }

    private sealed class Bits(byte[] d)
    {
        private int _pos;
        public int BytesUsed => (this._pos + 7) / 8;
        public int Length => d.Length;

        public int Bit()
        {
            var b = this._pos >> 3;
            if (b >= d.Length) throw new InvalidDataException("GRP data ends before the image is complete.");
            var r = (d[b] >> (7 - (this._pos & 7))) & 1;
            this._pos++;
            return r;
        }

        public int Read(int n)
        {
            var v = 0;
            for (var i = 0; i < n; i++)
            {
                v = (v << 1) | this.Bit();
            }
            return v;
        }
    }
}
