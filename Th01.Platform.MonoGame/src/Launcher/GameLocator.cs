using System.Text.Json;
using Th01.Assets.Config;
using Th01.Assets.Disk;

namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// What the launcher remembers between launches: the last game file the player
/// chose, and where that game was prepared so the next launch is direct.
/// </summary>
/// <param name="Source">The .zip or .exe the data was prepared from.</param>
/// <param name="DataPath">The prepared folder.</param>
public sealed record LauncherState(string Source, string DataPath);

/// <summary>
/// The host supplies the file chooser and the error display. The launcher
/// decides what is asked for; the host only knows how to show the dialog.
/// </summary>
public interface IUserPrompt
{
    /// <summary>
    /// The game file to use, or <c>null</c> when the player did not choose one.
    /// </summary>
    string PickGameFile();

    /// <summary>Shown when the chosen file could not be prepared.</summary>
    void ShowError(string message);

    /// <summary>
    /// The font ROM file the player chose, or <c>null</c> when none is chosen.
    /// </summary>
    string PickFontRom() => null;
}

/// <summary>
/// Finds the game data the way a player expects: a file they choose once, and
/// then direct launches. Development may still name a folder explicitly.
/// </summary>
public sealed class GameLocator
{
    private readonly string _userDir;
    private readonly IUserPrompt _prompt;
    private readonly Func<string> _developerPath;

    /// <summary>The remembered game file, beside the settings.</summary>
    public const string StateFile = "launcher.json";

    private string StatePath => Path.Combine(_userDir, StateFile);

    /// <summary>
    /// The remembered choice, or <c>null</c> when there is none -- or when the
    /// file has been damaged, which costs a question and nothing else.
    /// </summary>
    public LauncherState LoadState()
    {
        try
        {
            // Only the three listed exception kinds are swallowed. Any other exception reaches the
            // caller.
            return File.Exists(this.StatePath)
                ? JsonSerializer.Deserialize<LauncherState>(File.ReadAllText(this.StatePath))
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Records a choice without losing the other keys in the file.
    /// Remembering it is a convenience; <i>failing</i> to remember it must not
    /// keep a game that prepared correctly from starting, so a file that cannot
    /// be written is reported and the session simply does not remember it.
    /// </summary>
    public void SaveState(LauncherState state)
    {
        try
        {
            LauncherFile.Update(this.StatePath, o =>
            {
                o["Source"] = state.Source;
                o["DataPath"] = state.DataPath;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Could not remember the chosen game file: " + ex.Message);
        }
    }

    /// <summary>
    /// The prepared folder of the remembered choice, or <c>null</c> when there is
    /// none or it can no longer be used -- a prepared folder that is gone or is
    /// missing required files. A stale record costs a question, never the game.
    /// </summary>
    private string Remembered()
    {
        LauncherState state = this.LoadState();
        // A record without a DataPath gives null here, which Directory.Exists reports as not
        // existing.
        if (state is null || !Directory.Exists(state.DataPath))
        {
            return null;
        }
        // A folder that exists but lacks required files is treated like no record at all.
        if (GameInstaller.MissingRequired(state.DataPath).Count > 0)
        {
            return null;
        }
        return state.DataPath;
    }

    /// <param name="userDir">The per-user directory (remembered choice, prepared game data).</param>
    /// <param name="prompt">How the player is asked when nothing is remembered.</param>
    /// <param name="developerPath">Developer's own game-data path; <c>null</c> for the configured one.</param>
    public GameLocator(
        string userDir,
        IUserPrompt prompt,
        Func<string> developerPath = null)
    {
        _userDir = userDir;
        _prompt = prompt;
        // A developer's own game folder, from the game-data configuration.
        _developerPath = developerPath ?? (() => GameDataConfig.Resolve());
    }

    /// <summary>
    /// The folder the game runs from, or <c>null</c> when the player did not choose one.
    /// </summary>
    /// <param name="dataArg">Explicit --data-path, immediate.</param>
    /// <param name="gameArg">Explicit --game, prepared immediately.</param>
    /// <param name="forceSelect">--select: ask again, whatever is remembered or in the environment.</param>
    public string Resolve(string dataArg, string gameArg, bool forceSelect)
    {
        // 1. Development.
        if (dataArg is not null)
        {
            // Returned as given, without the existence or required-files checks the other sources
            // get.
            return dataArg;
        }

        // --game and --select both skip the developer folder and the remembered choice.
        if (gameArg is null && !forceSelect)
        {
            string developerPath = _developerPath();
            // The developer folder wins over the remembered choice and only has to exist.
            if (developerPath is not null && Directory.Exists(developerPath))
            {
                return developerPath;
            }
            // 2. The last one chosen opens directly.
            string remembered = this.Remembered();
            if (remembered is not null)
            {
                return remembered;
            }
        }

        // 3. The first launch, or --select: ask as a .zip or .exe.
        string source = gameArg ?? _prompt.PickGameFile();
        if (source is null)
        {
            return null; // the player closed the dialog
        }

        try
        {
            string dataPath = GameInstaller.Prepare(source, _userDir);

            // Remembered only once prepared: a file chosen and then rejected must not become the player's default.
            this.SaveState(new LauncherState(Path.GetFullPath(source), dataPath));
            return dataPath;
        }
        catch (GameFileException ex)
        {
            // Preparation failures show their own message, and the launch ends with no folder.
            _prompt.ShowError(ex.Message);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _prompt.ShowError("The game files could not be read or saved:\n" + ex.Message);
            return null;
        }
    }
}
