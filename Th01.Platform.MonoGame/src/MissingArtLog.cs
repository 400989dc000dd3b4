namespace Th01.Platform.MonoGame;

/// <summary>
/// The port's missing-art gaps, recorded wherever a lookup falls back. Missing art degrades,
/// never crashes: the callers fall back to a substitute, and these gaps surface either way.
/// </summary>
/// <remarks>
/// In-process surfaces: the counter and the lines; Save() writes the sorted set to a file.
/// </remarks>
public sealed class MissingArtLog
{
    /// <summary>Recording -- until turned off. On by default.</summary>
    public bool Recording { get; set; } = true;

    /// <summary>Echo every new gap to the console as it is recorded; Save() still captures everything.</summary>
    public bool Realtime { get; set; }

    /// <summary>Gaps recorded so far.</summary>
    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _lines.Count;
            }
        }
    }

    /// <summary>Every gap recorded, distinct per source and sheet reference -- oldest first.</summary>
    public IReadOnlyList<string> Lines
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy, so callers can enumerate it while other threads keep noting
                // gaps.
                return _lines.ToArray();
            }
        }
    }

    /// <summary>Record one gap: the sheet's name, the missing index
    /// (negative when the sheet itself is absent), and why it fell through.</summary>
    public void Note(string sheet, int index, string reason)
    {
        // Read outside the lock, so a toggle can race with a Note already in flight.
        if (!Recording)
        {
            return;
        }

        // Duplicates are judged on the whole formatted line, so the same sheet and index with a
        // different reason counts as a new gap.
        var line = index >= 0 ? $"{sheet}[{index}]: {reason}" : $"{sheet}: {reason}";

        lock (_gate)
        {
            if (!_seen.Add(line))
            {
                return;
            }

            _lines.Add(line);
        }

        // The echo runs outside the lock so console I/O never blocks other recorders.
        if (Realtime)
        {
            Console.WriteLine("[missing art] " + line);
        }
    }

    /// <summary>Write the recorded gaps to a file (sorted, one per line);
    /// nothing is written when nothing was recorded.</summary>
    /// <param name="path">Where to write -- the default is <see cref="FileName"/>.</param>
    /// <returns>True when a file was written (false on nothing recorded or an I/O failure, which is printed).</returns>
    public bool Save(string path)
    {
        string[] sorted;
        lock (_gate)
        {
            // Take the snapshot under the lock and do the file I/O outside it. Case-insensitive
            // ordering keeps sheet names grouped regardless of case.
            sorted = _lines.Order(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        if (sorted.Length == 0)
        {
            return false;
        }

        try
        {
            // Resolve to a full path first so a bare file name still yields a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllLines(path, sorted);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Could not write " + path + ": " + e.Message);
            return false;
        }
    }

    /// <summary>The default file name.</summary>
    public const string FileName = "missing-art.local.txt";

    private readonly HashSet<string> _seen = [];
    private readonly List<string> _lines = [];
    private readonly object _gate = new();
}
