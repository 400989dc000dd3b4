namespace Th01.Platform.MonoGame.Launcher;

/// <summary>The window and device the launcher's settings apply to.</summary>
public interface ILauncherSurface
{
    bool IsFullscreen { get; }
    void SetFullscreen(bool on);
    void SetWindowClientSize(int width, int height);
    void SetIntegerScale(bool on);
    void SetFilter(int filter);
    void SetVolumes(float music, float effects);
    void SetNumpad(bool on);
    void ConfigureFonts(string? romPath, bool preferRom, string? gameFolder);
    void SetRecordMissingArt(bool on);
}

/// <summary>The platform services the launcher model calls.</summary>
public interface ILauncherServices
{
    /// <summary>Whether a gamepad is connected, as the host last saw it.</summary>
    bool GamepadConnected { get; }

    /// <summary>The connected gamepad's name; null when none is.</summary>
    string? GamepadName { get; }

    FontRomState FontRomStatus { get; }
    void OpenDataFolder();
    void RefreshReport();
    IReadOnlyList<string> ReportLines();
    ReportSummary Summary();
    void PreviewEffect();

    /// <summary>The font ROM file the player chose; null when none is chosen.</summary>
    string? PickFontRom();
}

/// <summary>Asks the player for the game data and adopts it.</summary>
public interface IGameChooser
{
    /// <summary>The adopted game or the refusal; null when the player chose nothing.</summary>
    GameChoice? Choose();
}
