namespace Th01.Platform.MonoGame;

/// <summary>The screen the game flow is on. Logo is the default, where a plain start begins.</summary>
public enum Screen
{
    Logo = 0,
    Warning,
    Title,
    InGame,
    GameOver,
    NameEntry,
    Ranking,
    Cutscene,
}

/// <summary>What the title menu asks the game flow to do.</summary>
public enum TitleAction
{
    /// <summary>Nothing yet, or already acted on.</summary>
    None = 0,
    Start,
    Continue,
    Quit,
}

/// <summary>How the 640x400 picture is filtered as it is scaled into the window; the launcher's filter setting.</summary>
public enum ImageFilter
{
    Sharp = 0,
    Smooth = 1,
    /// <summary>Sharp pixels with dark scanline bands, like a CRT.</summary>
    Scanlines = 2,
}
