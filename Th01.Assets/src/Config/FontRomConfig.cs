namespace Th01.Assets.Config;

/// <summary>
/// The player's own FONT.ROM file, set in the environment.
/// </summary>
public static class FontRomConfig
{
    /// <summary>The environment variable that names the file.</summary>
    public const string Variable = "TH01_FONT_ROM";

    /// <summary>The configured font file as a full path, or null when none is set.</summary>
    /// <remarks>The file is not opened here; a missing one is left to the caller.</remarks>
    /// <exception cref="IOException">The configured path is too long to use.</exception>
    public static string? Resolve() =>
        Environment.GetEnvironmentVariable(Variable) is { Length: > 0 } path ? Path.GetFullPath(path) : null;
}
