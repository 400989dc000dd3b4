/*
 * Names every launcher string key, in the order of LauncherStrings' table. The members take
 * implicit values from 0 upward in declaration order, so a key's value is its position, and
 * adding, removing or moving one shifts every later value. The table has to change to match.
 */
namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// The keys of <see cref="LauncherStrings"/>' table, in the table's order.
/// </summary>
public enum TextId
{
    /// <summary>
    /// Each line holds six members, so the first member on a line has value 6 times the number of
    /// lines before it. Title is 0.
    /// </summary>
    Title, Subtitle, MenuPlay, MenuOptions, MenuQuit, Notice,
    Disclaimer, HintNavigate, HintSelect, HintBack, HintCategory, HintChange,
    AboutLink, LanguageSwitch, AboutHeading, AboutProject, AboutLauncher, AboutBasedOn,
    AboutBasedOnText, AboutOriginal, AboutOriginalText, AboutLink2, AboutNote, PanelGameInUse,
    PanelOrigin, PanelState, PanelVersion, StateValid, StateInvalid, VerJapanese,
    VerTranslated, VerUnknown, ButtonChange, FirstRunHeader, FirstRunLead, FirstRunBody,
    FirstRunStateNone, ButtonSelect, PlayOff, ErrNotFound, ErrDiskImage, ErrMissingFile,
    /// <summary>
    /// By that count ErrDamaged is 42 and RowReduceAll 43.
    /// </summary>
    ErrDamaged, RowReduceAll, RowSoftFlash, RowReduceShake, RowNoLines, RowWarning,
    RowFullscreen, RowWindowSize, RowIntegerScale, RowFilter, RowMusic, RowEffects,
    RowLanguage, RowFont, RowFontRom, RowLocateFontRom, RowMove, RowShot,
    RowBomb, RowPause, RowNumpad, RowPadShot, RowPadBomb, RowPadPause,
    RowGamepad, RowRank, RowLives, RowBombs, RowOpenFolder, RowRestore,
    RowRecordArt, RowReport, RowLastReport, HintReduceAll, HintSoftFlash, HintReduceShake,
    HintNoLines, HintWarning, HintFullscreen, HintWindowSize, HintIntegerScale, HintFilter,
    HintMusic, HintEffects, HintLanguage, HintFont, HintFontRom, HintLocateFontRom,
    /// <summary>
    /// The three pad button rows have no hints of their own; this single HintPadButton key is the
    /// only pad hint.
    /// </summary>
    HintMove, HintShot, HintBomb, HintPause, HintNumpad, HintPadButton,
    HintGamepad, HintGameReadOnly, HintOpenFolder, HintRestore, HintRecordArt, HintReport,
    HintLastReport, ValOn, ValOff, ValSize1, ValSize2, ValSize3,
    ValFilterSharp, ValFilterSmooth, ValFilterScan, ValFontRom, ValFontFree, ValNotFound,
    ValFound, ValRomUnsupported, ValPadNone, ValPadConnected, ValRankEasy, ValRankNormal,
    ValRankHard, ValRankLunatic, ValNoErrors, ValMissingArt, ValPressKey, ValPressButton,
    ValNotSet, TagAutomatic, TagOptional, TagReadOnly, TagOk, TagAttention,
    ValCrashLog, BtnBrowse, BtnOpenFolder, BtnRestore, BtnConfirm, BtnViewReport,
    DescHeading, ReportHeading, ReportEmpty, ReportClose, OptionsHeading, TabAccessibility,
    TabVideo, TabAudio, TabFont, TabControls, TabGame, TabData,
    /// <summary>
    /// The last member has value 150, so there are 151 keys.
    /// </summary>
    TabDiagnostics,
}
