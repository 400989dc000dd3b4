using Th01.Core.Game;
using Th01.Assets.Formats;
using Th01.Assets.Text;

namespace Th01.Platform.MonoGame;

/// <summary>
/// Conversions between the on-disk score files and the game's HiScoreTable.
/// </summary>
public static class ScoreConvert
{
    /// <summary>The on-disk shape, slot for slot, into the table's entries.</summary>
    /// <param name="f">The file contents.</param>
    public static HiScoreTable FromFile(ScoreFile f)
    {
        var table = new HiScoreTable();
        // Both directions assume exactly 10 slots in the table and in the file arrays.
        for (int i = 0; i < 10; i++)
        {
            HiScoreEntry entry = table.Entries[i];
            // Name arrays are cloned both ways, so the table and the file never share a name
            // buffer.
            entry.Name = (ushort[])f.Names[i].Clone();
            entry.Score = f.Scores[i];
            entry.Stage = f.Stages[i];
            // Any route code not listed reads as None and is written back as 0x96B3, so an
            // unrecognized code does not survive a load-and-save.
            entry.Route = f.Routes[i] switch
            {
                0x8ED0 => ScoreRoute.Shrine,
                0x9682 => ScoreRoute.Makai,
                0x926E => ScoreRoute.Jigoku,
                0x8AAE => ScoreRoute.Clear,
                _ => ScoreRoute.None
            };
        }

        return table;
    }

    /// <summary>The same, back out.</summary>
    /// <param name="t">The table to save.</param>
    public static ScoreFile ToFile(HiScoreTable t)
    {
        var f = new ScoreFile();
        for (int i = 0; i < 10; i++)
        {
            HiScoreEntry entry = t.Entries[i];
            f.Names[i] = (ushort[])entry.Name.Clone();
            f.Scores[i] = entry.Score;
            // Clamped to fit the file's 16-bit field. For example, a stage of -3 is stored as 0.
            f.Stages[i] = (short)Math.Clamp(entry.Stage, 0, 0x7FFF);
            f.Routes[i] = entry.Route switch
            {
                ScoreRoute.Shrine => 0x8ED0,
                ScoreRoute.Makai => 0x9682,
                ScoreRoute.Jigoku => 0x926E,
                ScoreRoute.Clear => 0x8AAE,
                _ => 0x96B3
            };
        }

        return f;
    }

    /// <summary>A character as a 2-byte name code: digits, uppercase letters, '-' and '.', anything else the space cell.</summary>
    /// <param name="c">The character.</param>
    public static ushort EncodeNameChar(char c) => c switch
    {
        >= '0' and <= '9' => (ushort)(0x824F + (c - '0')),
        >= 'A' and <= 'Z' => (ushort)(0x8260 + (c - 'A')),
        '-' => 0x817C,
        '.' => 0x8144,
        _ => 0x8140
    };

    /// <summary>A name cell decoded: the digit/letter/'-'/'.'/space forms, a single-byte character padded with a space,
    /// and otherwise the text codec's single character ('?' when there is none).</summary>
    /// <param name="code">The code.</param>
    public static char DecodeNameCell(ushort code)
    {
        // These are the exact inverses of the EncodeNameChar offsets: 26 letters and 10 digits.
        if (code is >= 0x8260 and <= 0x8279)
        {
            return (char)('A' + (code - 0x8260));
        }

        if (code is >= 0x824F and <= 0x8258)
        {
            return (char)('0' + (code - 0x824F));
        }

        return code switch
        {
            0x817C => '-',
            0x8144 => '.',
            0x8140 or 0x2020 => ' ',
            _ => (code >> 8) is >= 0x20 and < 0x7F && (code & 0xFF) == 0x20
                ? (char)(code >> 8)
                : TextCodec.ToUnicode(code) is [{ } ch] ? ch : '?'
        };
    }
}
