namespace Th01.Assets.Formats;

/// <summary>The settings stored in REIIDEN.CFG.</summary>
public sealed record CfgOptions(
    /// <summary>Difficulty choice, 0..3.</summary>
    sbyte Rank,

    /// <summary>BGM mode, 0 (off) or 1 (MDRV2).</summary>
    sbyte BgmMode,

    /// <summary>Credit bombs; not negative.</summary>
    sbyte CreditBombs,

    /// <summary>Extra lives, 0..5.</summary>
    sbyte CreditLivesExtra);

/// <summary>Read and write REIIDEN.CFG.</summary>
public static class ReiidenCfg
{
    /// <summary>Size of the file the game saves.</summary>
    public const int Size = 11;

    /// <summary>Read REIIDEN.CFG data.</summary>
    public static CfgOptions Load(ReadOnlySpan<byte> data)
    {
        // Bytes after the 7-byte REIIDEN id: rank, BGM mode, credit bombs, credit lives.
        if (data.Length < Size ||
            !data[0.."REIIDEN"u8.Length].SequenceEqual("REIIDEN"u8))
        {
            throw new InvalidDataException("Not a REIIDEN.CFG file (missing REIIDEN id or too short).");
        }

        // Bytes past the eleventh are ignored, and values are returned as stored with no range
        // check; a byte of 255 reads as -1, which Serialize then rejects.
        return new CfgOptions(
            (sbyte)data[7],
            (sbyte)data[8],
            (sbyte)data[9],
            (sbyte)data[10]);
    }

    /// <summary>Default options: rank 1, BGM MDRV2, 1 credit bomb, 2 extra lives.</summary>
    public static CfgOptions Default => new CfgOptions(
        Rank: 1,
        BgmMode: 1,
        CreditBombs: 1,
        CreditLivesExtra: 2);

    /// <summary>Serialize options into the 11-byte REIIDEN.CFG layout.</summary>
    public static byte[] Serialize(CfgOptions o)
    {
        // Reject out-of-range values before writing.
        ArgumentNullException.ThrowIfNull(o);
        if (o.Rank < 0 || o.Rank > 3) throw new ArgumentException("Rank must be 0..3.");
        if (o.BgmMode < 0 || o.BgmMode > 1) throw new ArgumentException("BGM mode must be 0 (off) or 1 (MDRV2).");
        // Bombs have no upper bound here; any non-negative sbyte, up to 127, fits in one byte.
        if (o.CreditBombs < 0) throw new ArgumentException("Credit bombs cannot be negative.");
        if (o.CreditLivesExtra < 0 || o.CreditLivesExtra > 5) throw new ArgumentException("Extra lives must be 0..5.");

        byte[] b = new byte[Size];
        "REIIDEN"u8.CopyTo(b);
        b[7] = (byte)o.Rank;
        b[8] = (byte)o.BgmMode;
        b[9] = (byte)o.CreditBombs;
        b[10] = (byte)o.CreditLivesExtra;
        return b;
    }

    /// <summary>Save options to a path, backing up the existing file once.</summary>
    public static void Save(string path, CfgOptions options)
    {
        byte[] data = Serialize(options);
        // The backup is made only once, so it keeps the file as it was before the first save, and
        // later saves never replace it.
        if (File.Exists(path) && !File.Exists(path + ".bak"))
        {
            File.Copy(path, path + ".bak");
        }

        // Writing a temporary file first means the target is replaced in one move, not left
        // half-written if the write fails.
        File.WriteAllBytes(path + ".tmp", data);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
