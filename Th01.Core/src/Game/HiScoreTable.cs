/*
 * A ten-place high score table whose insertion shifts lower entries down, plus a NameEntry editor
 * that fills an eight-slot name at a cursor and counts inputs toward a timeout.
 */
namespace Th01.Core.Game;

public sealed class HiScoreEntry
{
    public int Score;
    public int Stage;
    public ScoreRoute Route;
    public ushort[] Name = new ushort[HiScoreTable.NameKanji];
}

public sealed class HiScoreTable
{
    public const int Places = 10;
    public const int NameKanji = 8;
    public const int Cleared = 40;
    public const int ClearedMakai = 50;
    public const int ClearedJigoku = 60;
    public readonly HiScoreEntry[] Entries = new HiScoreEntry[Places];

    public HiScoreTable()
    {
        for (int i = 0; i < Places; i++)
            Entries[i] = new HiScoreEntry();
    }

    /// <summary>
    /// Cleared, ClearedMakai and ClearedJigoku are all at least 30, so each counts as cleared.
    /// </summary>
    public static bool IsClearedStage(int stageOrConstant) => stageOrConstant >= 30;

    /// <summary>
    /// Returns the first place whose score the new one matches or beats, so ties rank above the
    /// older entry; 10 means the score does not qualify.
    /// </summary>
    public int FindPlace(int score)
    {
        for (int i = 0; i < Places; i++)
            if (score >= Entries[i].Score)
                return i;
        return Places;
    }

    public void Insert(int place, ushort[] name, int score, int stage, ScoreRoute route)
    {
        if (place < 0 || place >= Places)
            throw new ArgumentOutOfRangeException(nameof(place));
        // Copies downward from the bottom so each entry is read before it is overwritten; the old
        // last entry is lost.
        for (int i = Places - 1; i > place; i--)
        {
            Entries[i].Name = (ushort[])Entries[i - 1].Name.Clone();
            Entries[i].Score = Entries[i - 1].Score;
            Entries[i].Stage = Entries[i - 1].Stage;
            Entries[i].Route = Entries[i - 1].Route;
        }
        HiScoreEntry e = Entries[place];
        e.Name = (ushort[])name.Clone();
        e.Score = score;
        e.Stage = stage;
        e.Route = route;
    }
}

public sealed class NameEntry
{
    public const int TimeoutInputs = 1000;
    public const ushort Blank = 0x2020;
    public readonly ushort[] Name = new ushort[HiScoreTable.NameKanji];
    public int Cursor { get; private set; }
    public int HandledInputs { get; private set; }
    public bool Confirmed { get; private set; }
    private readonly bool _cleared;

    public NameEntry(bool cleared)
    {
        _cleared = cleared;
        Array.Fill(Name, Blank);
    }

    /// <summary>
    /// Applies only when the game was not cleared, and only after more than 1000 handled inputs.
    /// </summary>
    public bool TimedOut => !_cleared && HandledInputs > TimeoutInputs;

    /// <summary>
    /// Writes at the cursor and advances; returns true only when writing into the last slot, where
    /// the cursor stays at 7.
    /// </summary>
    public bool Put(ushort kanji)
    {
        HandledInputs++;
        Name[Cursor] = kanji;
        if (Cursor < 7)
            Cursor++;
        else
            return true;
        return false;
    }

    public void CursorLeft()
    {
        HandledInputs++;
        if (Cursor > 0) Cursor--;
    }

    public void CursorRight()
    {
        HandledInputs++;
        if (Cursor < 7) Cursor++;
    }

    public void Confirm()
    {
        HandledInputs++;
        Confirmed = true;
    }
}
