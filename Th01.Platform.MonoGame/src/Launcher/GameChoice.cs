namespace Th01.Platform.MonoGame.Launcher;

using Th01.Assets;

/// <summary>The outcome of a game-data pick: the adopted game on success, and for a refusal the
/// problem code that led it (<see cref="GameProblemCode"/>) with the file it named.</summary>
/// <param name="ErrorCode">What is refused; relayed from <see cref="GameDataReport.Problems"/>,
/// so its meaning is the data layer's.</param>
/// <param name="ErrorFile">The file the problem named.</param>
public sealed record GameChoice(LauncherGameInfo? Game, GameProblemCode? ErrorCode = null,
    string? ErrorFile = null, LauncherLogo? Logo = null);
