namespace Th01.Assets.Formats;

/// <summary>
/// The sound-effect container (.mde): MDRV effects listed in a table of
/// kind and offset pairs.
/// </summary>
public sealed class MdeFile
{
    /// <summary>Offset of the id and offset pairs.</summary>
    public const int TableStart = 0x10;

    private MdeFile(int version, List<int> kinds, List<MdrvTrack> effects, ReadOnlyMemory<byte> trailer)
    {
        this.Version = version;
        this.Kinds = kinds;
        this.Effects = effects;
        this.Trailer = trailer;
    }

    /// <summary>The version word at offset 0.</summary>
    public int Version { get; }

    /// <summary>The per-effect kind word.</summary>
    public IReadOnlyList<int> Kinds { get; }

    /// <summary>The MDRV effects, numbered by position in the file.</summary>
    public IReadOnlyList<MdrvTrack> Effects { get; }

    /// <summary>The bytes after the effect data.</summary>
    public ReadOnlyMemory<byte> Trailer { get; }

    /// <summary>Parses an MDE.</summary>
    public static MdeFile Parse(ReadOnlyMemory<byte> data)
    {
        var d = data.Span;
        if (d.Length < MdeFile.TableStart)
        {
            throw new InvalidDataException("MDE is shorter than its header.");
        }

        var version = BitConverter.ToUInt16(d[..2]);
        // Word 2 is the effect count and word 4 is the end of the effect data.
        var count = BitConverter.ToUInt16(d.Slice(2, 2));
        var dataEnd = BitConverter.ToUInt16(d.Slice(4, 2));
        // An empty table is rejected, as is a table or data end past the end of the file.
        if (count == 0 || MdeFile.TableStart + (count * 4) > d.Length || dataEnd > d.Length)
        {
            throw new InvalidDataException("MDE header is inconsistent.");
        }

        var kinds = new List<int>();
        var offsets = new List<int>();
        for (var i = 0; i < count; i++)
        {
            // Each table entry is a kind word followed by an offset word.
            kinds.Add(BitConverter.ToUInt16(d.Slice(MdeFile.TableStart + (i * 4), 2)));
            offsets.Add(BitConverter.ToUInt16(d.Slice(MdeFile.TableStart + (i * 4) + 2, 2)));
        }

        var effects = new List<MdrvTrack>();
        for (var i = 0; i < count; i++)
        {
            // Each effect runs to the next offset and the last one runs to dataEnd, so offsets
            // must ascend.
            var end = i + 1 < count ? offsets[i + 1] : dataEnd;
            // Effect data may not overlap the table. With 3 entries it must start at 0x1C or
            // later.
            if (offsets[i] < MdeFile.TableStart + (count * 4) || end < offsets[i] || end > d.Length)
            {
                throw new InvalidDataException($"MDE effect {i} points outside the file.");
            }
            // Effects are numbered by position, not by kind.
            effects.Add(new MdrvTrack(i, offsets[i], end - offsets[i]));
        }

        return new MdeFile(version, kinds, effects, data[dataEnd..]);
    }
}
