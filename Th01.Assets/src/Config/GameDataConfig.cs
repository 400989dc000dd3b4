namespace Th01.Assets.Config;

/// <summary>
/// A developer's own game folder, set in the environment so the launcher starts with it and
/// asks nothing.
/// </summary>
public static class GameDataConfig
{
    /// <summary>The environment variable that names the folder.</summary>
    public const string Variable = "TH01_DATA";

    /// <summary>The configured game folder as a full path, or null when none is set.</summary>
    /// <remarks>The folder is not checked here; callers test that it exists.</remarks>
    public static string? Resolve() =>
        Environment.GetEnvironmentVariable(Variable) is { Length: > 0 } path ? Path.GetFullPath(path) : null;
}
