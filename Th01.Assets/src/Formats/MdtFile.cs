namespace Th01.Assets.Formats;

/// <summary>A song or effect carved out of an MDT/MDE container.</summary>
/// <param name="Id">The track number.</param>
/// <param name="Offset">Byte offset from the start of the file.</param>
/// <param name="Length">Length in bytes.</param>
public sealed record MdrvTrack(int Id, int Offset, int Length);

/// <summary>
/// A music container (.mdt): MDRV songs plus a voice table.
/// </summary>
/// <remarks>
/// Layout: a table of 4-byte (id, offset) pairs starting at
/// <see cref="MdtFile.TableStart"/> and ended by
/// <see cref="MdtFile.EndMarkerId"/>, two 16-bit words at 58 and 60 that
/// bound the voice table of 32-byte records, and the data from
/// <see cref="MdtFile.TextStart"/> on.
/// </remarks>
public sealed class MdtFile
{
    /// <summary>Offset of the id table.</summary>
    public const int TableStart = 4;

    /// <summary>Offset of the two 16-bit voice table words.</summary>
    public const int VoiceFieldsOffset = 58;

    /// <summary>Offset of the data that follows the header.</summary>
    public const int TextStart = 64;

    /// <summary>One voice table record.</summary>
    public const int VoiceSize = 32;

    /// <summary>
    /// The track ID that ends the table.
    /// </summary>
    public const int EndMarkerId = 0x10;

    private MdtFile(int magic, List<MdrvTrack> tracks, ReadOnlyMemory<byte> text,
        int voiceOffset, int voiceCount, ReadOnlyMemory<byte> trailer)
    {
        this.Magic = magic;
        this.Tracks = tracks;
        this.Text = text;
        this.VoiceTableOffset = voiceOffset;
        this.VoiceCount = voiceCount;
        this.Trailer = trailer;
    }

    /// <summary>The 16-bit word at offset 0.</summary>
    public int Magic { get; }

    /// <summary>The MDRV songs, in table order.</summary>
    public IReadOnlyList<MdrvTrack> Tracks { get; }

    /// <summary>The bytes between the header and the first song.</summary>
    public ReadOnlyMemory<byte> Text { get; }

    /// <summary>Offset of the voice table.</summary>
    public int VoiceTableOffset { get; }

    /// <summary>Number of voice table records.</summary>
    public int VoiceCount { get; }

    /// <summary>The bytes after the voice table.</summary>
    public ReadOnlyMemory<byte> Trailer { get; }

    /// <summary>Parses an MDT.</summary>
    public static MdtFile Parse(ReadOnlyMemory<byte> data)
    {
        var d = data.Span;
        if (d.Length < MdtFile.TextStart)
        {
            throw new InvalidDataException("MDT is shorter than its header.");
        }

        var magic = BitConverter.ToUInt16(d[..2]);

        var ids = new List<(int Id, int Offset)>();
        var at = MdtFile.TableStart;
        int id, off;
        do
        {
            // The table must end before the voice fields, so it holds at most 13 entries, the end
            // marker included.
            if (at + 4 > MdtFile.VoiceFieldsOffset)
            {
                throw new InvalidDataException("MDT track table has no end marker.");
            }
            id = BitConverter.ToUInt16(d.Slice(at, 2));
            off = BitConverter.ToUInt16(d.Slice(at + 2, 2));
            at += 4;
            ids.Add((id, off));
        } while (id != MdtFile.EndMarkerId);

        // The word at 58 is where the songs end and the voice table starts, and the word at 60 is
        // where the voice table ends. BitConverter reads both in host byte order.
        var afterSongs = BitConverter.ToUInt16(d.Slice(MdtFile.VoiceFieldsOffset, 2));
        var afterVoices = BitConverter.ToUInt16(d.Slice(60, 2));
        // The range must hold whole 32-byte records. For example, 0x400 and 0x480 give 4 voices.
        if (afterVoices < afterSongs || afterVoices > d.Length ||
            (afterVoices - afterSongs) % MdtFile.VoiceSize != 0)
        {
            throw new InvalidDataException("MDT voice table range is invalid.");
        }

        var tracks = new List<MdrvTrack>();
        for (var i = 0; i < ids.Count; i++)
        {
            var start = ids[i].Offset;
            // Each track runs to the next entry's offset and the last one runs to the voice table,
            // so offsets must ascend.
            var end = i + 1 < ids.Count ? ids[i + 1].Offset : afterSongs;
            // Tracks may not start inside the 64-byte header.
            if (start < MdtFile.TextStart || end < start || end > d.Length)
            {
                throw new InvalidDataException($"MDT track {ids[i].Id:X2} points outside the file.");
            }
            tracks.Add(new MdrvTrack(ids[i].Id, start, end - start));
        }

        // ids always holds at least the end-marker entry, so tracks[0] exists.
        var textStart = tracks[0].Offset;
        // Trailer is everything from the end of the voice table onward.
        return new MdtFile(
            magic,
            tracks,
            data.Slice(MdtFile.TextStart, textStart - MdtFile.TextStart),
            afterSongs,
            (afterVoices - afterSongs) / MdtFile.VoiceSize,
            data[afterVoices..]);
    }
}
