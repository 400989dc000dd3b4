using System.Text;

namespace Th01.Assets.Formats;

/// <summary>
/// One entry of a pack archive's header table.
/// </summary>
/// <param name="Name">The file name, 8.3.</param>
/// <param name="Compressed">Whether the data is run-length-encoded.</param>
/// <param name="PackSize">Bytes stored in the archive, after XOR.</param>
/// <param name="OrgSize">Bytes after decompression.</param>
/// <param name="Offset">Byte offset of the stored data in the archive.</param>
public sealed record PackEntry(string Name, bool Compressed, int PackSize, int OrgSize, int Offset);

/// <summary>
/// The pack archive that holds the game's data files.
/// </summary>
/// <remarks>
/// <para>
/// Header: 64 fixed 32-byte entries. Bytes 0 and 1 both <c>0x95</c> mark
/// RLE-compressed data; bytes 3-15 hold the name, each stored as the bitwise
/// NOT of its character. Sizes and offsets are little-endian 32-bit at 16,
/// 20 and 24.
/// </para>
/// <para>
/// Every stored byte is XORed with <see cref="DefaultKey"/>.
/// </para>
/// </remarks>
public static class PackFile
{
    /// <summary>The XOR key the game reads packed data with.</summary>
    public const byte DefaultKey = 0x76;

    /// <summary>Entries the header reserves space for.</summary>
    public const int MaxEntries = 64;

    /// <summary>Bytes per header entry.</summary>
    public const int EntrySize = 32;

    /// <summary>Size of the header table.</summary>
    public const int HeaderSize = 2048;

    /// <summary>Width of the stored name field.</summary>
    public const int NameLength = 13;

    /// <summary>Lists the entries in the archive, in header order.</summary>
    public static IReadOnlyList<string> List(Stream archive) =>
        Entries(archive).Select(static e => e.Name).ToList();

    /// <summary>Reads the header into entries, in header order.</summary>
    /// <remarks>
    /// The loop stops at the first entry whose first byte is zero, and after
    /// <see cref="MaxEntries"/> entries at most.
    /// </remarks>
    public static IReadOnlyList<PackEntry> Entries(Stream archive)
    {
        ArgumentNullException.ThrowIfNull(archive);
        var header = new byte[PackFile.HeaderSize];
        // The stream must be seekable, because the header is always read from position 0 and
        // bounds are checked against Length.
        archive.Position = 0;
        // A short read is reported as invalid data rather than as an end-of-stream exception.
        if (archive.ReadAtLeast(header, PackFile.HeaderSize, throwOnEndOfStream: false) != PackFile.HeaderSize)
        {
            throw new InvalidDataException("Archive is shorter than its 2048-byte header table.");
        }

        var entries = new List<PackEntry>();
        for (var n = 0; n < PackFile.MaxEntries; n++)
        {
            var e = header.AsSpan(n * PackFile.EntrySize, PackFile.EntrySize);
            // A zero first byte ends the table, and entries after it are never read.
            if (e[0] == 0)
            {
                break;
            }

            // Both flag bytes must be 0x95. Any other nonzero first byte marks a stored entry.
            var compressed = e[0] == 0x95 && e[1] == 0x95;
            var sb = new StringBuilder();
            for (var i = 0; i < PackFile.NameLength; i++)
            {
                var c = e[3 + i];
                // A stored zero ends the name before inverting, so a 13-character name needs no
                // terminator.
                if (c == 0)
                {
                    break;
                }
                // ~ on a byte yields an int, so the byte cast keeps the inverted value to 8 bits.
                sb.Append((char)(byte)~c);
            }

            var packSize = BitConverter.ToInt32(e.Slice(16));
            var orgSize = BitConverter.ToInt32(e.Slice(20));
            var offset = BitConverter.ToInt32(e.Slice(24));
            // The sum is taken as long so that a large offset plus size cannot wrap past the
            // Length check.
            if (packSize < 0 || orgSize < 0 || offset < 0 || (long)offset + packSize > archive.Length)
            {
                throw new InvalidDataException($"Entry {n} ('{sb}') points outside the archive.");
            }
            entries.Add(new PackEntry(sb.ToString(), compressed, packSize, orgSize, offset));
        }
        return entries;
    }

    /// <summary>
    /// Reads the named entry, XOR-decodes it and, for compressed entries,
    /// runs the decompressor.
    /// </summary>
    public static byte[] Read(Stream archive, string name, byte key = PackFile.DefaultKey)
    {
        // The header is parsed again on every call. With duplicate names, the first match ignoring
        // case wins.
        var entry = Entries(archive).FirstOrDefault(e =>
            string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"'{name}' is not in the archive.");
        return Read(archive, entry, key);
    }

    /// <summary>Reads one entry of a parsed header.</summary>
    public static byte[] Read(Stream archive, PackEntry entry, byte key = PackFile.DefaultKey)
    {
        var data = new byte[entry.PackSize];
        archive.Position = entry.Offset;
        archive.ReadExactly(data);
        // XOR applies to the stored bytes, before decompression.
        for (var i = 0; i < data.Length; i++)
        {
            data[i] ^= key;
        }

        // Uncompressed entries are cut to OrgSize, and stored data shorter than that throws.
        return entry.Compressed
            ? PackFile.UnRle(data, entry.OrgSize, entry.Name)
            : data.Length < entry.OrgSize
                ? throw new InvalidDataException($"'{entry.Name}': stored size is smaller than the original size.")
                : data.AsSpan(0, entry.OrgSize).ToArray();
    }

    /// <summary>The pack archive's run-length decoder.</summary>
    /// <remarks>
    /// Two equal bytes in a row are followed by a count of further repeats.
    /// Decoding stops at the end of the input or of the output; a result
    /// shorter than <paramref name="orgSize"/> throws.
    /// </remarks>
    public static byte[] UnRle(byte[] input, int orgSize, string name)
    {
        var output = new byte[orgSize];
        var ip = 0;
        var op = 0;

        bool ReadByte(out byte b)
        {
            if (ip < input.Length)
            {
                b = input[ip++];
                return true;
            }
            b = 0;
            return false;
        }

        bool Emit(byte b)
        {
            // A full output stops decoding, and the remaining input is ignored.
            if (op >= output.Length)
            {
                return false;
            }
            output[op++] = b;
            return true;
        }

        if (ReadByte(out var first))
        {
            var stop = false;
            while (!stop)
            {
                var prev = first;
                // Every byte is emitted once. Only a second equal byte in a row starts a run.
                if (!Emit(prev) || !ReadByte(out first))
                {
                    break;
                }
                if (prev != first)
                {
                    continue;
                }
                if (!Emit(first))
                {
                    break;
                }
                // A pair is followed by a count byte of extra repeats. If the next byte equals the
                // pair again, it is emitted and another count follows. For example, A A 3 B gives
                // five A's then B, and A A 0 B gives A A B.
                while (true)
                {
                    if (!ReadByte(out var runLen))
                    {
                        stop = true;
                        break;
                    }
                    var emitted = true;
                    // Counts run 0-255. runLen wraps after reaching zero, but by then the loop has
                    // ended.
                    while (runLen-- > 0)
                    {
                        if (!Emit(prev))
                        {
                            emitted = false;
                            break;
                        }
                    }
                    if (!emitted || !ReadByte(out first))
                    {
                        stop = true;
                        break;
                    }
                    if (first != prev)
                    {
                        // The differing byte stays in first and is emitted by the outer loop.
                        break;             // back to the outer loop
                    }
                    if (!Emit(prev))
                    {
                        stop = true;
                        break;
                    }
                }
            }
        }

        // Only a short result throws, and an orgSize of 0 always gives an empty array.
        if (op != orgSize)
        {
            throw new InvalidDataException($"'{name}': compressed data ends after {op} of {orgSize} bytes.");
        }
        return output;
    }
}
