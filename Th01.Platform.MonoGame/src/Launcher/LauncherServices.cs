namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// The launcher's real <see cref="ILauncherServices"/>: the font ROM file
/// dialog, plus the few filesystem reads the menu needs.
/// </summary>
public sealed class LauncherServices : ILauncherServices
{
    // The user directory every local file lives under.
    private readonly string _userDir;
    private readonly MissingArtLog _missingArt;
    private readonly IUserPrompt _prompt;
    private readonly Func<FontRomState>? _fontRomState;

    /// <summary>The prefix of a crash-log line in <see cref="ReportLines"/>.</summary>
    public const string CrashPrefix = "crash: ";

    /// <summary>The prefix of a missing-art line in <see cref="ReportLines"/>.</summary>
    public const string ArtPrefix = "missing art: ";

    /// <param name="sound">Preview playback; null plays nothing.</param>
    public LauncherServices(
        string userDir,
        MissingArtLog missingArt,
        IUserPrompt prompt,
        Func<FontRomState>? fontRomState = null,
        Th01.Core.Audio.ISoundSink? sound = null)
    {
        _userDir = userDir;
        _missingArt = missingArt;
        _prompt = prompt;
        _fontRomState = fontRomState;
        _sound = sound;
    }

    /// <summary>The sound sink the preview plays on.</summary>
    private readonly Th01.Core.Audio.ISoundSink? _sound;

    /// <summary>The sound effect the preview plays.</summary>
    public const int PreviewEffectId = 15;

    /// <inheritdoc />
    public bool GamepadConnected { get; set; }

    /// <inheritdoc />
    public string? GamepadName { get; set; }

    /// <summary>
    /// Whether the font ROM is installed, read fresh each time. Where no
    /// discovery was wired it reads as <see cref="FontRomState.NotFound"/>.
    /// </summary>
    public FontRomState FontRomStatus => _fontRomState?.Invoke() ?? FontRomState.NotFound;

    /// <summary>
    /// Opens the user data folder in the platform file manager, creating it
    /// first if needed.
    /// </summary>
    public void OpenDataFolder()
    {
        try
        {
            // The folder is created first so the shell has something to open when it does not
            // exist yet.
            Directory.CreateDirectory(_userDir);
            // UseShellExecute hands the path to the platform shell, which opens it in the file
            // manager; .NET defaults it to false.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(_userDir) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Failures are logged and swallowed so the menu keeps running.
            Console.Error.WriteLine($"Could not open {_userDir}: {ex.Message}");
        }
    }

    // The cached report; cleared by RefreshReport().
    private IReadOnlyList<string>? _report;

    /// <summary>Makes the next <see cref="ReportLines"/> call read the reports again.</summary>
    public void RefreshReport() => _report = null;

    /// <summary>
    /// The two reports: the first lines of crash.local.log and the missing-art
    /// lines from missing-art.local.txt, together with what this process has
    /// logged. Built once and cached until <see cref="RefreshReport"/>.
    /// </summary>
    public IReadOnlyList<string> ReportLines() =>
        _report ??= BuildReport();

    /// <summary>The summary of <see cref="ReportLines"/>.</summary>
    public ReportSummary Summary() => ReportSummary.FromLines(ReportLines());

    /// <summary>
    /// The prefixes added here are what ReportSummary.FromLines sorts lines back by, so the two
    /// must stay in step.
    /// </summary>
    private IReadOnlyList<string> BuildReport()
    {
        var lines = new List<string>();
        var crashLog = Path.Combine(_userDir, "crash.local.log");
        try
        {
            if (File.Exists(crashLog))
            {
                // Only the first eight crash-log lines are kept, to bound the report's length.
                lines.AddRange(File.ReadLines(crashLog)
                    .Take(8).Select(l => CrashPrefix + l));
            }
            // This shares the try with the crash log, so a failure reading that file also skips
            // this one.
            var artLog = Path.Combine(_userDir, MissingArtLog.FileName);
            if (File.Exists(artLog))
            {
                lines.AddRange(File.ReadLines(artLog)
                    .Select(l => ArtPrefix + l));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file contributes only what was read before it failed.
        }
        // This runs outside the try, so this process's own lines still appear when both files fail
        // to read.
        foreach (var line in _missingArt.Lines)
        {
            // This drops lines already read from the file. It is a linear scan, so cost grows with
            // file lines times logged lines.
            if (!lines.Contains(ArtPrefix + line))
            {
                lines.Add(ArtPrefix + line);
            }
        }
        return lines;
    }

    /// <summary>
    /// Plays the preview sound effect; a no-op with no sound sink wired.
    /// </summary>
    public void PreviewEffect() => _sound?.PlaySe(PreviewEffectId);

    /// <inheritdoc />
    public string? PickFontRom() => _prompt.PickFontRom();
}
