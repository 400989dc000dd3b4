namespace Th01.Platform.MonoGame.Launcher;

/// <summary>The options rows, tab by tab.</summary>
public enum RowId
{
    ReduceAll, SoftFlash, ReduceShake, NoLines, Warning,
    Fullscreen, WindowSize, IntegerScale, Filter,
    Music, Effects,
    Language, Font, FontRom, LocateFontRom,
    Move, Shot, Bomb, Pause, Numpad, PadShot, PadBomb, PadPause, Gamepad,
    Rank, Lives, Bombs,
    OpenFolder, Restore,
    RecordArt, Report, LastReport,
}

/// <summary>
/// The launcher's input vocabulary, one bit each, so a tick's held keys fit in one value.
/// No combined members: the game walks every value as a single key.
/// </summary>
[Flags]
public enum LauncherKey
{
    None = 0,
    Up = 1 << 0,
    Down = 1 << 1,
    Left = 1 << 2,
    Right = 1 << 3,
    Select = 1 << 4,
    Back = 1 << 5,
    TabPrev = 1 << 6,
    TabNext = 1 << 7,
}

/// <summary>The home screen's items; the view records their values in its click regions.</summary>
public enum HomeItem { Play = 0, Options = 1, Quit = 2, Change = 3, Language = 4, About = 5 }

/// <summary>The options tabs, in the order the view names them.</summary>
public enum OptionsTab { Accessibility, Video, Audio, Font, Controls, Game, Data, Diagnostics }

/// <summary>What a click region leads to; fixes the meaning of <see cref="HitTarget.A"/> and
/// <see cref="HitTarget.B"/>.</summary>
public enum HitKind { Home, Language, Tab, Row, BarCell, Back }

/// <summary>How an <see cref="OptionRow"/> renders and answers keys.</summary>
public enum RowKind { Toggle, Choice, Bar, Keys, Button, Info }

/// <summary>How much of each 4x4 tile a dither darkens.</summary>
public enum DitherKind { Quarter = 0, Half = 1, ThreeQuarters = 2 }

/// <summary>The edition the data check detected.</summary>
public enum GameVersion { Unknown = 0, Japanese, Translated }

/// <summary>What the search for a font ROM came to.</summary>
public enum FontRomState { NotFound = 0, Found, Unsupported }

/// <summary>What a launcher input asks the host to do.</summary>
public enum LauncherResult { None = 0, Play, Quit, ChooseGame }

/// <summary>The launcher's screens.</summary>
public enum LauncherScreen { Home, Options, About }

/// <summary>The launcher's languages.</summary>
public enum LauncherLanguage { English = 0, Japanese }
