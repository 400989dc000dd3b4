using System;
using System.IO;

namespace Th01.Assets.Formats;

/// <summary>
/// The game's ten high scores, read from and written to REYHI*.DAT. The kanji names are held as
/// 16-bit big-endian kanji codes; in the file each of their bytes is offset by 156.
/// </summary>
public sealed class ScoreFile
{
    public const int Places = 10;
    public const int NameKanji = 8;

    /// <summary>Eight kanji codes per place.</summary>
    public ushort[][] Names { get; }
    public int[] Scores { get; }
    public short[] Stages { get; }
    public ushort[] Routes { get; }

    public ScoreFile()
    {
        Names = new ushort[Places][];
        for (var i = 0; i < Places; ++i)
            Names[i] = new ushort[NameKanji];
        Scores = new int[Places];
        Stages = new short[Places];
        Routes = new ushort[Places];
    }
}

/// <summary>Creation of the default table, the rank file names, parsing and saving.</summary>
public static class ScoreFileIO
{
    /// <summary>Route kanji codes.</summary>
    public const ushort RouteNone = 0x96B3;
    public const ushort RouteClear = 0x8AAE;
    public const ushort RouteShrine = 0x8ED0;
    public const ushort RouteMakai = 0x9682;
    public const ushort RouteJigoku = 0x926E;

    /// <summary>The default table: place P gets score (10-P)*100, stage 10-P, and these kanji names.</summary>
    public static ScoreFile CreateDefault()
    {
        var names = new ushort[] { 0x938C, 0x95FB, 0x819A, 0xE8CB, 0x88D9, 0x9360, 0x8140, 0x8140 };
        var file = new ScoreFile();
        for (var i = 0; i < ScoreFile.Places; ++i)
        {
            // Each place gets its own copy, so editing one name leaves the others unchanged.
            Array.Copy(names, file.Names[i], names.Length);
            // Place 0 gets 1000 and stage 10, place 9 gets 100 and stage 1.
            file.Scores[i] = (ScoreFile.Places - i) * 100;
            file.Stages[i] = (short)(ScoreFile.Places - i);
            file.Routes[i] = RouteNone;
        }
        return file;
    }

    /// <summary>The score file name for each rank: REYHIES.DAT, REYHINO.DAT, REYHIHA.DAT, REYHILU.DAT.</summary>
    public static string FileNameFor(int rank) => rank switch
    {
        0 => "REYHIES.DAT",
        1 => "REYHINO.DAT",
        2 => "REYHIHA.DAT",
        3 => "REYHILU.DAT",
        _ => throw new ArgumentOutOfRangeException(nameof(rank), "Rank must be 0..3."),
    };

    /// <summary>Loads the table for a rank; a missing file yields the default table.</summary>
    public static ScoreFile LoadOrDefault(string folder, int rank)
    {
        var path = Path.Combine(folder, FileNameFor(rank));
        // Only a missing file falls back to the default; an existing file is always parsed.
        return File.Exists(path) ? Parse(File.ReadAllBytes(path)) : CreateDefault();
    }

    public static ScoreFile Parse(ReadOnlySpan<byte> data)
    {
        var table = ScoreDat.Load(data);
        var result = new ScoreFile();
        for (var p = 0; p < ScoreFile.Places; ++p)
        {
            for (var k = 0; k < ScoreFile.NameKanji; ++k)
                result.Names[p][k] = (ushort)((table.NameBytes[p][k * 2] << 8) | table.NameBytes[p][k * 2 + 1]);
            result.Scores[p] = table.Scores[p];
            result.Stages[p] = table.Stages[p];
            result.Routes[p] = (ushort)((table.RouteBytes[p][0] << 8) | table.RouteBytes[p][1]);
        }
        return result;
    }

    /// <summary>The 247 bytes exactly as the game stores them: "HISCORE", ten 16-byte names, ten 4-byte scores, ten 2-byte stages, ten 2-byte routes.</summary>
    public static byte[] Serialize(ScoreFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Validation runs before anything is written, so Save leaves the disk untouched for an
        // invalid table.
        Validate(file);
        // 7 + 160 + 40 + 20 + 20 = 247 bytes.
        var bytes = new byte[7 + 16 * ScoreFile.Places + 4 * ScoreFile.Places + 2 * ScoreFile.Places + 2 * ScoreFile.Places];
        "HISCORE"u8.CopyTo(bytes);
        var at = 7;
        for (var p = 0; p < ScoreFile.Places; ++p)
            for (var k = 0; k < ScoreFile.NameKanji; ++k)
            {
                // The +156 wraps within a byte: 0x8140 is stored as 0x1D, 0xDC (0x81 + 156 = 285,
                // which wraps to 29).
                bytes[at++] = (byte)((file.Names[p][k] >> 8) + ScoreDat.NameKey);
                bytes[at++] = (byte)((file.Names[p][k] & 0xFF) + ScoreDat.NameKey);
            }
        for (var p = 0; p < ScoreFile.Places; ++p)
        {
            // Scores and stages go through BitConverter in machine byte order, little-endian on
            // the usual .NET platforms. The array is sized for every field, so TryWriteBytes
            // always has room.
            BitConverter.TryWriteBytes(bytes.AsSpan(at), file.Scores[p]);
            at += 4;
        }
        for (var p = 0; p < ScoreFile.Places; ++p)
        {
            BitConverter.TryWriteBytes(bytes.AsSpan(at), file.Stages[p]);
            at += 2;
        }
        for (var p = 0; p < ScoreFile.Places; ++p)
        {
            // Routes are written big-endian and without the 156 offset used for names.
            bytes[at] = (byte)(file.Routes[p] >> 8);
            bytes[at + 1] = (byte)(file.Routes[p] & 0xFF);
            at += 2;
        }
        return bytes;
    }

    /// <summary>Kanji the game displays: 32..126 codes or the Shift-JIS ranges 0x81-0x9F / 0xE0-0xFC with 0x40-0xFC but not 0x7F.</summary>
    public static bool IsValidKanji(ushort code)
    {
        var hi = code >> 8;
        var lo = code & 0xFF;
        // The ASCII case needs both bytes in 32..126: 0x4142 passes, 0x41A0 fails both checks.
        if (hi >= 32 && hi <= 126 && lo >= 32 && lo <= 126)
            return true;
        // Example: 0x8140 passes; 0x817F and 0xA040 do not.
        return ((hi >= 0x81 && hi <= 0x9F) || (hi >= 0xE0 && hi <= 0xFC)) && lo >= 0x40 && lo <= 0xFC && lo != 0x7F;
    }

    public static void Validate(ScoreFile file)
    {
        // The constructor fixes the outer lengths, but callers can replace a place's name array,
        // so each name length is checked below.
        if (file.Names.Length != ScoreFile.Places || file.Scores.Length != ScoreFile.Places
            || file.Stages.Length != ScoreFile.Places || file.Routes.Length != ScoreFile.Places)
            throw new ArgumentException($"A score table has exactly {ScoreFile.Places} places.");
        for (var p = 0; p < ScoreFile.Places; ++p)
        {
            if (file.Names[p].Length != ScoreFile.NameKanji)
                throw new ArgumentException($"Place {p}: a name has exactly {ScoreFile.NameKanji} kanji.");
            foreach (var kanji in file.Names[p])
                if (!IsValidKanji(kanji))
                    throw new ArgumentException($"Place {p}: 0x{kanji:X4} is not a valid kanji code.");
            if (file.Scores[p] < 0) throw new ArgumentException($"Place {p}: negative score.");
            if (file.Stages[p] < 0) throw new ArgumentException($"Place {p}: negative stage.");
            if (!IsValidKanji(file.Routes[p]))
                throw new ArgumentException($"Place {p}: route 0x{file.Routes[p]:X4} is not a valid kanji code.");
        }
    }

    /// <summary>Writes a table, backing the existing file up once and never leaving a partial file behind.</summary>
    public static void Save(string path, ScoreFile file)
    {
        var bytes = Serialize(file);
        if (File.Exists(path))
        {
            // The backup is made only when none exists, so it keeps the first file ever replaced,
            // not the previous save.
            var backup = path + ".bak";
            if (!File.Exists(backup))
                File.Copy(path, backup);
        }
        var tmp = path + ".tmp";
        // Writing a side file and moving it over the target means an interrupted write leaves the
        // old table in place, at worst with a stray .tmp.
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }
}
