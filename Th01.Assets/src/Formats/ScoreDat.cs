namespace Th01.Assets.Formats;

/// <summary>
/// Contents of a REYHI*.DAT score file with ten placements.
/// </summary>
/// <remarks>
/// File layout:
/// <list type="bullet">
/// <item><description>0x00-0x06: `HISCORE` file id</description></item>
/// <item><description>0x07 (7): ten 16-byte fields holding the holder names; each
/// decoded byte is the stored byte - 156; Shift-JIS bytes are not interpreted</description></item>
/// <item><description>0xA7 (167): ten int32 scores</description></item>
/// <item><description>0xCF (207): ten int16 stages</description></item>
/// <item><description>0xE3 (227): ten 2-byte route codes</description></item>
/// <item><description>0xF7 (247): end of data (247 bytes)</description></item>
/// </list>
/// </remarks>
public sealed record ScoreTable(
    /// <summary>Decoded name byte strings, kept raw.</summary>
    byte[][] NameBytes,

    /// <summary>Scores, one per place (10).</summary>
    int[] Scores,

    /// <summary>Stages, one per place (10).</summary>
    short[] Stages,

    /// <summary>Route codes, two raw bytes each.</summary>
    byte[][] RouteBytes);

/// <summary>Read REYHI*.DAT score files.</summary>
public static class ScoreDat
{
    /// <summary>Placements in a score file.</summary>
    public const int Places = 10;

    /// <summary>Holder name size in bytes, one per placement.</summary>
    public const int NameBytes = 16;

    /// <summary>Bytes per route code.</summary>
    public const int RouteBytes = 2;

    /// <summary>The fixed name key, subtracted from each stored name byte.</summary>
    public const int NameKey = 156;

    /// <summary>Minimum file size in bytes.</summary>
    public const int Size = 247;

    /// <summary>Read REYHI*.DAT data, decoding the names.</summary>
    public static ScoreTable Load(ReadOnlySpan<byte> data)
    {
        // Only the first 247 bytes are read, and any bytes after them are ignored.
        if (data.Length < Size ||
            !data[0.."HISCORE"u8.Length].SequenceEqual("HISCORE"u8))
        {
            throw new InvalidDataException("Not a REYHI*.DAT file (missing HISCORE header or too short).");
        }

        var nameBytes = new byte[Places][];
        var routeBytes = new byte[Places][];
        var scores = new int[Places];
        var stages = new short[Places];

        // The fields follow the id back to back, so p must advance by exactly each field's size
        // for the offsets in the remarks to hold.
        int p = "HISCORE"u8.Length;

        for (int i = 0; i < Places; ++i)
        {
            nameBytes[i] = new byte[NameBytes];

            for (int c = 0; c < NameBytes; ++c)
            {
                // The subtraction wraps in the byte cast: a stored 160 gives 4, and a stored 10
                // gives 110.
                nameBytes[i][c] = (byte)(data[p + c] - NameKey);
            }

            p += NameBytes;
        }

        for (int i = 0; i < Places; ++i)
        {
            // BitConverter reads in the host's byte order.
            scores[i] = BitConverter.ToInt32(data[p..(p + 4)]);
            p += 4;
        }

        for (int i = 0; i < Places; ++i)
        {
            stages[i] = BitConverter.ToInt16(data[p..(p + 2)]);
            p += 2;
        }

        for (int i = 0; i < Places; ++i)
        {
            // ToArray copies the bytes, so the returned route codes do not alias the input.
            routeBytes[i] = data[p..(p + RouteBytes)].ToArray();
            p += RouteBytes;
        }

        return new ScoreTable(nameBytes, scores, stages, routeBytes);
    }
}
