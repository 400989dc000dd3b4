/*
 * Builds the rows of one options tab on each call, reading the launcher's settings (_settings),
 * its platform services, the game's own settings and the restore confirmation state. BuildRows
 * picks the tab and returns a new list of OptionRow values, made by shared helpers or built
 * directly for bar, info and button rows. Each row's value text is taken from the state at build
 * time, so the rows must be rebuilt to show a later change. The Game tab's settings are read once
 * and then kept in _gameCache.
 */
using Th01.Core.Game;
using Th01.Core.Input;

namespace Th01.Platform.MonoGame.Launcher;

/// <summary>The options rows of each tab, built from the live settings.</summary>
public sealed partial class LauncherModel
{
    /// <summary>The rows of <paramref name="tab"/>, in the current language and state.</summary>
    public IReadOnlyList<OptionRow> BuildRows(OptionsTab tab)
    {
        // Every settings value below is read through this one reference, at the moment the list is
        // built.
        var s = _settings;
        switch (tab)
        {
            // Each row id shows the settings flag of the same meaning, though the names differ:
            // SoftFlash reads SoftenBombFlash and NoLines reads RemoveTitleLines.
            case OptionsTab.Accessibility:
                return
                [
                    Toggle(RowId.ReduceAll, TextId.RowReduceAll, TextId.HintReduceAll, s.ReduceAll),
                    Toggle(RowId.SoftFlash, TextId.RowSoftFlash, TextId.HintSoftFlash, s.SoftenBombFlash),
                    Toggle(RowId.ReduceShake, TextId.RowReduceShake, TextId.HintReduceShake, s.ReduceShake),
                    Toggle(RowId.NoLines, TextId.RowNoLines, TextId.HintNoLines, s.RemoveTitleLines),
                    Toggle(RowId.Warning, TextId.RowWarning, TextId.HintWarning, s.PhotosensitivityWarning),
                ];
            // Both switches end in a catch-all: a WindowScale of 0 or 1 shows size 1 or 2, and any
            // other value shows size 3. In the same way, a Filter of 0 or 1 shows sharp or smooth,
            // and anything else shows scan.
            case OptionsTab.Video:
                return
                [
                    Toggle(RowId.Fullscreen, TextId.RowFullscreen, TextId.HintFullscreen, s.Fullscreen),
                    Choice(RowId.WindowSize, TextId.RowWindowSize, TextId.HintWindowSize,
                        Text(s.WindowScale switch { 0 => TextId.ValSize1, 1 => TextId.ValSize2, _ => TextId.ValSize3 })),
                    Toggle(RowId.IntegerScale, TextId.RowIntegerScale, TextId.HintIntegerScale, s.IntegerScale),
                    Choice(RowId.Filter, TextId.RowFilter, TextId.HintFilter,
                        Text(s.Filter switch { 0 => TextId.ValFilterSharp, 1 => TextId.ValFilterSmooth, _ => TextId.ValFilterScan })),
                ];
            // A bar row carries its volume twice, as text and as Level, both from the same
            // setting, so the number and the filled bar always agree.
            case OptionsTab.Audio:
                return
                [
                    new(RowId.Music, RowKind.Bar, TextId.RowMusic, TextId.HintMusic, s.MusicVolume.ToString(), Level: s.MusicVolume),
                    new(RowId.Effects, RowKind.Bar, TextId.RowEffects, TextId.HintEffects, s.EffectsVolume.ToString(), Level: s.EffectsVolume),
                ];
            case OptionsTab.Font:
                // Without services the ROM counts as not found. The value switch below also maps
                // any state other than Found or Unsupported to ValNotFound, and only Found marks
                // the row Good.
                var rom = _services?.FontRomStatus ?? FontRomState.NotFound;
                return
                [
                    // The language names as the home screen's switch spells them.
                    Choice(RowId.Language, TextId.RowLanguage, TextId.HintLanguage,
                        Language == LauncherLanguage.Japanese ? "日本語" : "EN"),
                    Choice(RowId.Font, TextId.RowFont, TextId.HintFont, Text(s.PreferFontRom ? TextId.ValFontRom : TextId.ValFontFree)),
                    new(RowId.FontRom, RowKind.Info, TextId.RowFontRom, TextId.HintFontRom,
                        Text(rom switch { FontRomState.Found => TextId.ValFound, FontRomState.Unsupported => TextId.ValRomUnsupported, _ => TextId.ValNotFound }),
                        Tag: Text(TextId.TagAutomatic), Good: rom == FontRomState.Found),
                    new(RowId.LocateFontRom, RowKind.Button, TextId.RowLocateFontRom, TextId.HintLocateFontRom, Button: Text(TextId.BtnBrowse)),
                ];
            case OptionsTab.Controls:
                // Without services the pad counts as absent. The null-forgiving _services below
                // holds because pad is true only when _services is non-null, and a connected pad
                // with no name falls back to the ValPadConnected text.
                bool pad = _services?.GamepadConnected ?? false;
                return
                [
                    KeysRowFor(RowId.Move, TextId.RowMove, TextId.HintMove, GameButtons.Up, GameButtons.Down, GameButtons.Left, GameButtons.Right),
                    KeysRowFor(RowId.Shot, TextId.RowShot, TextId.HintShot, GameButtons.Shot),
                    KeysRowFor(RowId.Bomb, TextId.RowBomb, TextId.HintBomb, GameButtons.Bomb),
                    KeysRowFor(RowId.Pause, TextId.RowPause, TextId.HintPause, GameButtons.Pause),
                    Toggle(RowId.Numpad, TextId.RowNumpad, TextId.HintNumpad, s.Numpad),
                    PadRowFor(RowId.PadShot, GameButtons.Shot),
                    PadRowFor(RowId.PadBomb, GameButtons.Bomb),
                    PadRowFor(RowId.PadPause, GameButtons.Pause),
                    new(RowId.Gamepad, RowKind.Info, TextId.RowGamepad, TextId.HintGamepad,
                        pad ? _services!.GamepadName ?? Text(TextId.ValPadConnected) : Text(TextId.ValPadNone),
                        Tag: Text(TextId.TagOptional), Good: pad),
                ];
            // The left side of ??= is evaluated first, so the delegate runs only while the cache
            // is empty. A missing delegate, or one that returns null, leaves default GameSettings
            // cached.
            case OptionsTab.Game:
                // Read only: the game's own option menu owns these, so they are read, never written.
                var game = _gameCache ??= _gameSettings?.Invoke() ?? new GameSettings();
                // Any rank other than Easy, Hard or Lunatic shows as Normal. Lives shows
                // LivesExtra + 2, so a LivesExtra of 1 reads 3.
                return
                [
                    GameRow(RowId.Rank, TextId.RowRank, Text(game.Rank switch
                    {
                        Rank.Easy => TextId.ValRankEasy,
                        Rank.Hard => TextId.ValRankHard,
                        Rank.Lunatic => TextId.ValRankLunatic,
                        _ => TextId.ValRankNormal,
                    })),
                    // The lives a new game starts with, as GameFlow counts them.
                    GameRow(RowId.Lives, TextId.RowLives, (game.LivesExtra + 2).ToString()),
                    GameRow(RowId.Bombs, TextId.RowBombs, game.Bombs.ToString()),
                ];
            // The restore button's label follows _confirmRestore, so it reads confirm only while a
            // first press is pending.
            case OptionsTab.Data:
                return
                [
                    new(RowId.OpenFolder, RowKind.Button, TextId.RowOpenFolder, TextId.HintOpenFolder, Button: Text(TextId.BtnOpenFolder)),
                    // While a restore waits for its second press, the button asks to confirm.
                    new(RowId.Restore, RowKind.Button, TextId.RowRestore, TextId.HintRestore,
                        Button: Text(_confirmRestore ? TextId.BtnConfirm : TextId.BtnRestore), Danger: true),
                ];
            // This branch covers Diagnostics and any other tab value. With no services the summary
            // is ReportSummary.Empty, so the last report shows the Ok tag and counts as Good.
            default:
                var sum = _services?.Summary() ?? ReportSummary.Empty;
                return
                [
                    Toggle(RowId.RecordArt, TextId.RowRecordArt, TextId.HintRecordArt, s.RecordMissingArt),
                    new(RowId.Report, RowKind.Button, TextId.RowReport, TextId.HintReport, Button: Text(TextId.BtnViewReport)),
                    new(RowId.LastReport, RowKind.Info, TextId.RowLastReport, TextId.HintLastReport, LastReportText(sum),
                        Tag: Text(sum.IsEmpty ? TextId.TagOk : TextId.TagAttention), Good: sum.IsEmpty),
                ];
        }
    }

    /// <summary>
    /// Each Game-tab row is an info row with the shared read-only hint and tag, so only the id, the
    /// label and the value differ.
    /// </summary>
    private OptionRow GameRow(RowId id, TextId label, string value) =>
        new(id, RowKind.Info, label, TextId.HintGameReadOnly, value, Tag: Text(TextId.TagReadOnly));

    /// <summary>One cap per button, each naming the first key bound to it.</summary>
    private string[] KeyCaps(GameButtons first, GameButtons[] more) =>
        [BoundKeyName(first), .. more.Select(BoundKeyName)];
}
