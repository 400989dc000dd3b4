namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// What the reports page says about the state of the data folder.
/// </summary>
/// <param name="MissingArt">How many missing-art lines the report holds.</param>
/// <param name="CrashLog">Whether the report holds crash-log lines.</param>
public sealed record ReportSummary(int MissingArt, bool CrashLog)
{
    /// <summary>The empty state: nothing found.</summary>
    public static readonly ReportSummary Empty = new(0, false);

    /// <summary>True when there is nothing for the menu to say.</summary>
    public bool IsEmpty => MissingArt == 0 && !CrashLog;

    /// <summary>
    /// Counts the report's two sections back out of the lines a
    /// <see cref="LauncherServices.ReportLines"/> call gives: one per missing
    /// art line (<see cref="LauncherServices.ArtPrefix"/>), and a single crash-log flag
    /// (<see cref="LauncherServices.CrashPrefix"/>).
    /// </summary>
    public static ReportSummary FromLines(IEnumerable<string> lines)
    {
        var art = 0;
        var crash = false;
        // Lines with neither prefix are skipped, so empty input gives the same values as Empty.
        foreach (var line in lines)
        {
            // Ordinal matching keeps the prefix test exact and independent of the current culture.
            if (line.StartsWith(LauncherServices.ArtPrefix, StringComparison.Ordinal))
            {
                art++;
            }
            else if (line.StartsWith(LauncherServices.CrashPrefix, StringComparison.Ordinal))
            {
                // This is a flag, not a count: several crash lines, up to eight from BuildReport,
                // still set it just once.
                crash = true;
            }
        }
        return new ReportSummary(art, crash);
    }
}
