using Th01.Assets;

namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// Why the chosen folder cannot be played.
/// </summary>
public sealed record GameError(GameProblemCode Code, string File);
