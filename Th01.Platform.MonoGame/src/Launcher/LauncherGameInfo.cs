namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// The game the launcher has adopted.
/// </summary>
/// <param name="Origin">Where it came from: the picked source or the game folder.</param>
/// <param name="Valid">Whether the game data passed the check.</param>
public sealed record LauncherGameInfo(string Origin, bool Valid,
    GameVersion Version = GameVersion.Unknown)
{
    /// <summary>Nothing adopted yet, or a pick the data check refused.</summary>
    public static readonly LauncherGameInfo None = new(Origin: null, Valid: false);
}
