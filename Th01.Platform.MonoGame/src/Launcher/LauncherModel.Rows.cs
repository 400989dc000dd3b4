using Th01.Core.Game;
using Th01.Core.Input;

namespace Th01.Platform.MonoGame.Launcher;

/// <summary>The options rows of each tab, built from the live settings.</summary>
public sealed partial class LauncherModel
{
    /// <summary>The rows of <paramref name="tab"/>, in the current language and state.</summary>
    public IReadOnlyList<OptionRow> BuildRows(OptionsTab tab)
    {
        var s = _settings;
        switch (tab)
        {
            case OptionsTab.Accessibility:
                return
                [
                    Toggle(RowId.ReduceAll, Str.RowReduceAll, Str.HintReduceAll, s.ReduceAll),
                    Toggle(RowId.SoftFlash, Str.RowSoftFlash, Str.HintSoftFlash, s.SoftenBombFlash),
                    Toggle(RowId.ReduceShake, Str.RowReduceShake, Str.HintReduceShake, s.ReduceShake),
                    Toggle(RowId.NoLines, Str.RowNoLines, Str.HintNoLines, s.RemoveTitleLines),
                    Toggle(RowId.Warning, Str.RowWarning, Str.HintWarning, s.PhotosensitivityWarning),
                ];
            case OptionsTab.Video:
                return
                [
                    Toggle(RowId.Fullscreen, Str.RowFullscreen, Str.HintFullscreen, s.Fullscreen),
                    Choice(RowId.WindowSize, Str.RowWindowSize, Str.HintWindowSize,
                        Text(s.WindowScale switch { 0 => Str.ValSize1, 1 => Str.ValSize2, _ => Str.ValSize3 })),
                    Toggle(RowId.IntegerScale, Str.RowIntegerScale, Str.HintIntegerScale, s.IntegerScale),
                    Choice(RowId.Filter, Str.RowFilter, Str.HintFilter,
                        Text(s.Filter switch { 0 => Str.ValFilterSharp, 1 => Str.ValFilterSmooth, _ => Str.ValFilterScan })),
                ];
            case OptionsTab.Audio:
                return
                [
                    new(RowId.Music, RowKind.Bar, Str.RowMusic, Str.HintMusic, s.MusicVolume.ToString(), Level: s.MusicVolume),
                    new(RowId.Effects, RowKind.Bar, Str.RowEffects, Str.HintEffects, s.EffectsVolume.ToString(), Level: s.EffectsVolume),
                ];
            case OptionsTab.Font:
                var rom = _services?.FontRomStatus ?? FontRomState.NotFound;
                return
                [
                    // The language names as the home screen's switch spells them.
                    Choice(RowId.Language, Str.RowLanguage, Str.HintLanguage,
                        Language == LauncherLanguage.Japanese ? "日本語" : "EN"),
                    Choice(RowId.Font, Str.RowFont, Str.HintFont, Text(s.PreferFontRom ? Str.ValFontRom : Str.ValFontFree)),
                    new(RowId.FontRom, RowKind.Info, Str.RowFontRom, Str.HintFontRom,
                        Text(rom switch { FontRomState.Found => Str.ValFound, FontRomState.Unsupported => Str.ValRomUnsupported, _ => Str.ValNotFound }),
                        Tag: Text(Str.TagAutomatic), Good: rom == FontRomState.Found),
                    new(RowId.LocateFontRom, RowKind.Button, Str.RowLocateFontRom, Str.HintLocateFontRom, Button: Text(Str.BtnBrowse)),
                ];
            case OptionsTab.Controls:
                bool pad = _services?.GamepadConnected ?? false;
                return
                [
                    KeysRowFor(RowId.Move, Str.RowMove, Str.HintMove, GameButtons.Up, GameButtons.Down, GameButtons.Left, GameButtons.Right),
                    KeysRowFor(RowId.Shot, Str.RowShot, Str.HintShot, GameButtons.Shot),
                    KeysRowFor(RowId.Bomb, Str.RowBomb, Str.HintBomb, GameButtons.Bomb),
                    KeysRowFor(RowId.Pause, Str.RowPause, Str.HintPause, GameButtons.Pause),
                    Toggle(RowId.Numpad, Str.RowNumpad, Str.HintNumpad, s.Numpad),
                    PadRowFor(RowId.PadShot, GameButtons.Shot),
                    PadRowFor(RowId.PadBomb, GameButtons.Bomb),
                    PadRowFor(RowId.PadPause, GameButtons.Pause),
                    new(RowId.Gamepad, RowKind.Info, Str.RowGamepad, Str.HintGamepad,
                        pad ? _services!.GamepadName ?? Text(Str.ValPadConnected) : Text(Str.ValPadNone),
                        Tag: Text(Str.TagOptional), Good: pad),
                ];
            case OptionsTab.Game:
                // Read only: the game's own option menu owns these, so they are read, never written.
                var game = _gameCache ??= _gameSettings?.Invoke() ?? new GameSettings();
                return
                [
                    GameRow(RowId.Rank, Str.RowRank, Text(game.Rank switch
                    {
                        Rank.Easy => Str.ValRankEasy,
                        Rank.Hard => Str.ValRankHard,
                        Rank.Lunatic => Str.ValRankLunatic,
                        _ => Str.ValRankNormal,
                    })),
                    // The lives a new game starts with, as GameFlow counts them.
                    GameRow(RowId.Lives, Str.RowLives, (game.LivesExtra + 2).ToString()),
                    GameRow(RowId.Bombs, Str.RowBombs, game.Bombs.ToString()),
                ];
            case OptionsTab.Data:
                return
                [
                    new(RowId.OpenFolder, RowKind.Button, Str.RowOpenFolder, Str.HintOpenFolder, Button: Text(Str.BtnOpenFolder)),
                    // While a restore waits for its second press, the button asks to confirm.
                    new(RowId.Restore, RowKind.Button, Str.RowRestore, Str.HintRestore,
                        Button: Text(_confirmRestore ? Str.BtnConfirm : Str.BtnRestore), Danger: true),
                ];
            default:
                var sum = _services?.Summary() ?? ReportSummary.Empty;
                return
                [
                    Toggle(RowId.RecordArt, Str.RowRecordArt, Str.HintRecordArt, s.RecordMissingArt),
                    new(RowId.Report, RowKind.Button, Str.RowReport, Str.HintReport, Button: Text(Str.BtnViewReport)),
                    new(RowId.LastReport, RowKind.Info, Str.RowLastReport, Str.HintLastReport, LastReportText(sum),
                        Tag: Text(sum.IsEmpty ? Str.TagOk : Str.TagAttention), Good: sum.IsEmpty),
                ];
        }
    }

    private OptionRow GameRow(RowId id, Str label, string value) =>
        new(id, RowKind.Info, label, Str.HintGameReadOnly, value, Tag: Text(Str.TagReadOnly));

    /// <summary>One cap per button, each naming the first key bound to it.</summary>
    private string[] KeyCaps(GameButtons first, GameButtons[] more) =>
        [BoundKeyName(first), .. more.Select(BoundKeyName)];
}
