using System.Reflection;
using Microsoft.Xna.Framework.Input;
using Th01.Assets;
using Th01.Core.Input;

namespace Th01.Platform.MonoGame.Launcher;

/// <summary>
/// Launcher behaviour for the home, options and about screens.
///
/// Inputs go either through <see cref="Press"/>, using the
/// <see cref="LauncherKey"/> vocabulary, or through <see cref="Hover"/>
/// and <see cref="Click"/>, which act only on what the pixel model
/// reports at that position.
/// </summary>
public sealed partial class LauncherModel
{
    /// <summary>
    /// The rows one options page shows. Shared by the screens and the
    /// mouse wheel so the two cannot disagree about where a full page
    /// ends.
    /// </summary>
    public const int VisibleRows = 6;

    /// <summary>The settings file this model edits when a row is changed.</summary>
    public LauncherSettings Settings => _settings;

    private readonly LauncherSettings _settings;
    private readonly Action<LauncherSettings>? _save;
    private ILauncherServices? _services;
    private InputBindings? _bindings;
    private Func<GameSettings>? _gameSettings;
    private bool _confirmRestore;
    private GameSettings? _gameCache;

    public LauncherModel(LauncherSettings settings, LauncherGameInfo game, string version,
        Action<LauncherSettings>? save = null)
    {
        _settings = settings;
        Game = game;
        Version = version;
        _save = save;
        // Game must be assigned before this call, because FirstEnabled reads Game.Valid.
        Focus = FirstEnabled();
    }

    public LauncherScreen Screen { get; private set; } = LauncherScreen.Home;
    public LauncherGameInfo Game { get; set; }
    public LauncherLogo? Logo { get; set; }
    public string Version { get; }
    public LauncherLanguage Language => _settings.Language;

    /// <summary>
    /// Free-running frame counter; inputs go through
    /// <see cref="LauncherInputState"/>, which counts its own repeats.
    /// </summary>
    public int Tick { get; private set; }

    /// <summary>Selected row on the home screen (index into <see cref="HomeOrder"/>).</summary>
    public int Focus { get; private set; }

    public HomeItem FocusedItem => HomeOrder[Focus];
    public static readonly HomeItem[] HomeOrder =
        [HomeItem.Play, HomeItem.Options, HomeItem.Quit, HomeItem.Change, HomeItem.Language, HomeItem.About];

    public OptionsTab Tab { get; private set; }
    private static readonly OptionsTab[] AllTabs = Enum.GetValues<OptionsTab>();
    public bool FirstRun => !Game.Valid;
    public GameError? Error { get; private set; }

    public bool ReduceMotion => _settings.ReduceAll;

    public bool IsEnabled(HomeItem item) => item != HomeItem.Play || Game.Valid;

    public void Step() => Tick++;

    public string Text(TextId key) => LauncherStrings.Get(key, Language);

    /// <summary>
    /// One tick's worth of input, already repeat-filtered — call
    /// <see cref="LauncherInputState.Step"/> first with the raw held
    /// set.
    /// </summary>
    public LauncherResult Press(LauncherKey key)
    {
        switch (Screen)
        {
            case LauncherScreen.Home:
                return PressHome(key);
            case LauncherScreen.Options:
                PressOptions(key);
                return LauncherResult.None;
            case LauncherScreen.About:
                if (key is LauncherKey.Select or LauncherKey.Back) Screen = LauncherScreen.Home;
                return LauncherResult.None;
            default:
                return LauncherResult.None;
        }
    }

    private LauncherResult PressHome(LauncherKey key)
    {
        switch (key)
        {
            case LauncherKey.Up:
                MoveFocus(-1);
                break;
            case LauncherKey.Down:
                MoveFocus(1);
                break;
            // The when clause covers both keys, so Left and Right only toggle the language while
            // the Language row has focus; on any other home row they do nothing.
            case LauncherKey.Left or LauncherKey.Right when FocusedItem == HomeItem.Language:
                ToggleLanguage();
                break;
            case LauncherKey.Select:
                return Activate(FocusedItem);
        }
        return LauncherResult.None;
    }

    private LauncherResult Activate(HomeItem item)
    {
        switch (item)
        {
            case HomeItem.Play:
                // Select on a disabled Play yields no result, so a folder that is not valid can
                // never start the game.
                return IsEnabled(item) ? LauncherResult.Play : LauncherResult.None;
            case HomeItem.Options:
                Screen = LauncherScreen.Options;
                // Entering options drops the cached game settings and asks the services for a
                // fresh report; with no services attached, the refresh is skipped.
                _gameCache = null;
                _services?.RefreshReport();
                break;
            case HomeItem.Change:
                return LauncherResult.ChooseGame;
            case HomeItem.Quit:
                return LauncherResult.Quit;
            case HomeItem.Language:
                ToggleLanguage();
                break;
            case HomeItem.About:
                Screen = LauncherScreen.About;
                break;
        }
        return LauncherResult.None;
    }

    public void SetLanguage(LauncherLanguage language)
    {
        // Setting the current language again neither saves nor changes anything else.
        if (_settings.Language == language) return;
        _settings.Language = language;
        _save?.Invoke(_settings);
    }

    private void ToggleLanguage() =>
        SetLanguage(Language == LauncherLanguage.Japanese ? LauncherLanguage.English : LauncherLanguage.Japanese);

    /// <summary>
    /// Skip disabled items — Play while no folder is chosen reads as an
    /// exclusion, not as selectable.
    /// </summary>
    private void MoveFocus(int dir)
    {
        for (var tried = 0; tried < HomeOrder.Length; tried++)
        {
            // Adding the length keeps the index non-negative when moving up, e.g. Focus 0 with dir
            // -1 gives (0 - 1 + 6) % 6 = 5. The loop stops after one full lap, so it always ends.
            Focus = (Focus + dir + HomeOrder.Length) % HomeOrder.Length;
            if (IsEnabled(HomeOrder[Focus])) return;
        }
    }

    private int FirstEnabled()
    {
        // Without a valid folder, focus starts on Change (index 3) rather than on the first
        // enabled row, Options.
        if (!Game.Valid)
        {
            // No folder: Play is the one row that cannot be reached
            return Array.IndexOf(HomeOrder, HomeItem.Change);
        }
        for (var i = 0; i < HomeOrder.Length; i++)
            if (IsEnabled(HomeOrder[i])) return i;
        return 0;
    }

    /// <summary>
    /// Game folder switch — returning keeps the home screen but
    /// re-enables Play right away when a valid folder comes in.
    /// </summary>
    public void SetGame(LauncherGameInfo game)
    {
        var wasValid = Game.Valid;
        Game = game;
        Revision++;
        Error = null;
        // A folder that turns valid moves focus to the first enabled row, which is Play. Otherwise
        // focus stays put unless it now sits on a disabled item.
        if (game.Valid && !wasValid) Focus = FirstEnabled();
        else if (!IsEnabled(FocusedItem)) Focus = FirstEnabled();
    }

    /// <summary>
    /// Applies what the game chooser returned: either a game and its
    /// logo, or the error that refused the folder.
    /// </summary>
    public void ApplyChoice(GameChoice? choice)
    {
        // A null choice leaves the game, logo and error as they were.
        if (choice is null) return;
        // The logo is replaced only together with a game. Without a game, the error is recorded
        // and the game is kept, with a missing code falling back to the enum default.
        if (choice.Game is { } game)
        {
            SetGame(game);
            Logo = choice.Logo;
        }
        else Error = new GameError(choice.ErrorCode ?? default, choice.ErrorFile);
    }

    public static string AssemblyVersion()
    {
        var asm = typeof(LauncherModel).Assembly;
        var informational = asm.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion;
        if (informational is null)
        {
            // ToString(3) gives major.minor.build, e.g. 1.2.3. "0.0.0" is used when the assembly
            // carries no version.
            return asm.GetName().Version?.ToString(3) ?? "0.0.0";
        }
        var plus = informational.IndexOf('+'); // hide git metadata
        // For example "1.4.0+abc" gives "1.4.0"; a string without '+' is returned whole.
        return plus < 0 ? informational : informational[..plus];
    }

    /// <summary>The orb spins unless motion is reduced.</summary>
    public bool OrbSpinning => !ReduceMotion;

    /// <summary>
    /// Pointer hovering at <paramref name="target"/> — selection
    /// follows the pointer just as the highlight does on the reference
    /// screens. Nothing under the pointer changes nothing.
    /// </summary>
    public void Hover(HitTarget? target)
    {
        // Hovering is ignored during a capture or while the report is open, so the pointer cannot
        // move the selection underneath them.
        if (target is not { } t || Listening || ShowingReport) return;
        if (Screen == LauncherScreen.Home)
        {
            // Hovering a disabled Play leaves focus where it was; hovering the language switch
            // focuses the Language row.
            if (t.Kind == HitKind.Home && IsEnabled((HomeItem)t.A))
                Focus = Array.IndexOf(HomeOrder, (HomeItem)t.A);
            else if (t.Kind == HitKind.Language)
                Focus = Array.IndexOf(HomeOrder, HomeItem.Language);
        }
        else if (Screen == LauncherScreen.Options &&
                 t.Kind is HitKind.Row or HitKind.BarCell && t.A >= 0 && t.A < Rows.Count && t.A != Row)
        {
            // Moving to another row disarms a pending Restore, just as keyboard movement does.
            Row = t.A;
            _confirmRestore = false;
        }
    }

    /// <summary>
    /// A left click acts on the target, a right click goes back. While
    /// a report is showing any click closes it; during a key capture
    /// clicks do nothing.
    /// </summary>
    public LauncherResult Click(HitTarget? target, bool right)
    {
        // A right click is always Back. That also cancels a capture or closes the report, because
        // PressOptions handles those first.
        if (right) return Press(LauncherKey.Back);
        if (ShowingReport)
        {
            // Any left click closes the report, whatever lies under the pointer.
            Press(LauncherKey.Back);
            return LauncherResult.None;
        }
        if (target is not { } t || Listening) return LauncherResult.None;
        if (t.Kind == HitKind.Back) return Press(LauncherKey.Back);
        switch (Screen)
        {
            case LauncherScreen.Home:
                if (t.Kind == HitKind.Language)
                {
                    // A of 0 means English; any other value means Japanese.
                    SetLanguage(t.A == 0 ? LauncherLanguage.English : LauncherLanguage.Japanese);
                    Focus = Array.IndexOf(HomeOrder, HomeItem.Language);
                }
                else if (t.Kind == HitKind.Home && IsEnabled((HomeItem)t.A))
                {
                    Focus = Array.IndexOf(HomeOrder, (HomeItem)t.A);
                    // The click uses the same Select path as the keyboard.
                    return Press(LauncherKey.Select);
                }
                break;
            case LauncherScreen.Options:
                // SelectTab resets the row and scroll, cancels any capture and disarms Restore.
                if (t.Kind == HitKind.Tab) SelectTab((OptionsTab)t.A);
                else if (t.Kind == HitKind.Row && t.A < Rows.Count)
                {
                    Row = t.A;
                    Press(LauncherKey.Select);
                }
                else if (t.Kind == HitKind.BarCell && t.A < Rows.Count)
                {
                    Row = t.A;
                    var id = Rows[t.A].Id;
                    // B is the clicked cell, clamped to 0..10 and applied directly. On other rows
                    // the click only moves the selection.
                    if (id is RowId.Music or RowId.Effects) SetVolume(id, Math.Clamp(t.B, 0, 10));
                }
                break;
            case LauncherScreen.About:
                break; // Back was handled above
        }
        return LauncherResult.None;
    }

    /// <summary>
    /// Wheel scrolling: the page stops at the ends and the selection
    /// follows the page so the selection marker never points outside it.
    /// </summary>
    public void Scroll(int notches)
    {
        // With 9 rows, max is 3. If Row is 0 and RowScroll becomes 2, Row moves to 2, keeping Row
        // within RowScroll..RowScroll+5.
        if (Screen != LauncherScreen.Options || ShowingReport || Listening || notches == 0) return;
        var max = Math.Max(0, Rows.Count - VisibleRows);
        RowScroll = Math.Clamp(RowScroll + notches, 0, max);
        if (Row < RowScroll) Row = RowScroll;
        else if (Row >= RowScroll + VisibleRows) Row = RowScroll + VisibleRows - 1;
    }

    /// <summary>
    /// Wires the model to its platform and gameplay bindings — optional,
    /// so headless tests stay free of platform services. Without it the
    /// launcher still runs the whole logic; only saving bindings, the
    /// folder and ReportLines need the services.
    /// </summary>
    public void Attach(ILauncherServices services, InputBindings bindings, Func<GameSettings> gameSettings)
    {
        _services = services;
        _bindings = bindings;
        _gameSettings = gameSettings;
    }

    /// <summary>Counts changes to the settings, the bindings and the game folder.</summary>
    public int Revision { get; private set; }

    private void Changed()
    {
        // Every settings change both bumps Revision and saves.
        Revision++;
        _save?.Invoke(_settings);
    }

    public void SetFullscreen(bool on)
    {
        // An unchanged value neither bumps Revision nor saves.
        if (_settings.Fullscreen == on) return;
        _settings.Fullscreen = on;
        Changed();
    }

    // ---- options --------------------------------------------------

    /// <summary>Selected row on the current options tab.</summary>
    public int Row { get; private set; }

    /// <summary>First row of the current tab's page.</summary>
    public int RowScroll { get; private set; }
    public bool ShowingReport { get; private set; }

    /// <summary>True while a key or button capture waits for its next press.</summary>
    public bool Listening => _capture.Count > 0;

    /// <summary>True while the capture waits for a gamepad button rather than a key.</summary>
    public bool ListeningForButton => Listening && _capture.Peek() is CaptureTarget.PadShot
        or CaptureTarget.PadBomb or CaptureTarget.PadPause;

    /// <summary>
    /// Pending capture targets. The head is the one the next key or button fills. Peek is only
    /// reached behind Listening, because Peek on an empty queue throws.
    /// </summary>
    private readonly Queue<CaptureTarget> _capture = new();
    /// <summary>
    /// Only the first bound key is shown; with no bindings or an empty list, the not-set text is
    /// shown.
    /// </summary>
    private string BoundKeyName(GameButtons b) =>
        _bindings is not null && _bindings.Keyboard.TryGetValue(b, out var k) && k.Length > 0
            ? KeyName(k[0]) : Text(TextId.ValNotSet);

    /// <summary>
    /// Key names as the rebinding rows print them: the arrow glyphs,
    /// then keypad names and everything else as MonoGame spells them.
    /// </summary>
    public static string KeyName(Keys k) => k switch
    {
        Keys.Up => "↑",
        Keys.Down => "↓",
        Keys.Left => "←",
        Keys.Right => "→",
        Keys.Escape => "Esc",
        Keys.Space => "Space",
        Keys.Enter => "Enter",
        Keys.Back => "Bksp",
        Keys.Tab => "Tab",
        Keys.LeftShift => "L-Shift",
        Keys.RightShift => "R-Shift",
        Keys.LeftControl => "L-Ctrl",
        Keys.RightControl => "R-Ctrl",
        Keys.LeftAlt => "L-Alt",
        Keys.RightAlt => "R-Alt",
        >= Keys.D0 and <= Keys.D9 => ((char)('0' + (k - Keys.D0))).ToString(),
        >= Keys.NumPad0 and <= Keys.NumPad9 => "Num" + (char)('0' + (k - Keys.NumPad0)),
        _ => k.ToString(),
    };

    // ---- rows -----------------------------------------------------

    private OptionRow Toggle(RowId id, TextId label, TextId hint, bool on) =>
        new(id, RowKind.Toggle, label, hint, OnOff(on), On: on);

    private OptionRow Choice(RowId id, TextId label, TextId hint, string value) =>
        new(id, RowKind.Choice, label, hint, value);

    /// <summary>
    /// The value text stays empty; the key caps carry the content.
    /// </summary>
    private OptionRow KeysRow(RowId id, TextId label, TextId hint, GameButtons button, params GameButtons[] more) =>
        new(id, RowKind.Keys, label, hint, "", Keys: KeyCaps(button, more));

    /// <summary>
    /// Only the first bound pad button is named.
    /// </summary>
    private string PadName(GameButtons b) =>
        _bindings is not null && _bindings.Gamepad.TryGetValue(b, out var buttons) && buttons.Length > 0
            ? buttons[0].ToString() : Text(TextId.ValNotSet);

    private OptionRow PadRow(RowId id, GameButtons b) =>
        new(id, RowKind.Keys, PadLabel(id), TextId.HintPadButton, "", Keys: [PadName(b)]);

    /// <summary>
    /// Any id other than PadShot or PadBomb gets the pause label.
    /// </summary>
    private static TextId PadLabel(RowId id) => id switch
    {
        RowId.PadShot => TextId.RowPadShot,
        RowId.PadBomb => TextId.RowPadBomb,
        _ => TextId.RowPadPause,
    };

    /// <summary>
    /// Live rows for the current tab, built from the current settings
    /// and language.
    /// </summary>
    public IReadOnlyList<OptionRow> Rows => BuildRows(Tab);

    /// <summary>The selected row.</summary>
    public OptionRow FocusedRow => Rows[Math.Min(Row, Rows.Count - 1)];

    /// <summary>
    /// Japanese joins the count and label directly and separates parts with "、". English puts a
    /// space after the count and separates parts with " + ".
    /// </summary>
    private string LastReportText(ReportSummary sum)
    {
        if (sum.IsEmpty) return Text(TextId.ValNoErrors);
        var parts = new List<string>();
        if (sum.CrashLog) parts.Add(Text(TextId.ValCrashLog));
        if (sum.MissingArt > 0)
            parts.Add($"{sum.MissingArt}{(Language == LauncherLanguage.Japanese ? Text(TextId.ValMissingArt) : " " + Text(TextId.ValMissingArt))}");
        return string.Join(Language == LauncherLanguage.Japanese ? "、" : " + ", parts);
    }

    /// <summary>As <see cref="KeysRow"/>, marked while those keys are being listened for.</summary>
    private OptionRow KeysRowFor(RowId id, TextId label, TextId hint, GameButtons first, params GameButtons[] more)
    {
        var row = KeysRow(id, label, hint, first, more);
        // The with expression copies the row, swapping its value for the press prompt.
        return IsListeningRow(id) ? row with { Listening = true, Value = Text(TextId.ValPressKey) } : row;
    }

    private OptionRow PadRowFor(RowId id, GameButtons b)
    {
        var row = PadRow(id, b);
        return IsListeningRow(id) ? row with { Listening = true, Value = Text(TextId.ValPressButton) } : row;
    }

    /// <summary>
    /// Any of the four direction targets marks the single Move row.
    /// </summary>
    private bool IsListeningRow(RowId id) => Listening && _capture.Peek() switch
    {
        CaptureTarget.Up or CaptureTarget.Down or CaptureTarget.Left or CaptureTarget.Right => id == RowId.Move,
        CaptureTarget.Shot => id == RowId.Shot,
        CaptureTarget.Bomb => id == RowId.Bomb,
        CaptureTarget.Pause => id == RowId.Pause,
        CaptureTarget.PadShot => id == RowId.PadShot,
        CaptureTarget.PadBomb => id == RowId.PadBomb,
        _ => id == RowId.PadPause,
    };

    private void SelectTab(OptionsTab tab)
    {
        Tab = tab;
        Row = 0;
        RowScroll = 0;
        _capture.Clear();
        _confirmRestore = false;
        _gameCache = null;
        _services?.RefreshReport();
    }

    /// <summary>Sets the music or effects volume; a non-zero effects level plays a preview.</summary>
    public void SetVolume(RowId id, int level)
    {
        // Any id other than Music sets the effects volume. Callers clamp the level to 0..10.
        if (id == RowId.Music) _settings.MusicVolume = level;
        else _settings.EffectsVolume = level;
        Changed();
        // The preview plays only for effects, not at zero, and only with services attached.
        if (id == RowId.Effects && level > 0) _services?.PreviewEffect();
    }

    public IReadOnlyList<string> ReportLines { get; private set; } = Array.Empty<string>();

    private void PressOptions(LauncherKey key)
    {
        // While the report is open, it takes every key; only Select or Back closes it.
        if (ShowingReport)
        {
            if (key is LauncherKey.Select or LauncherKey.Back) ShowingReport = false;
            return;
        }
        // Back drops every pending target at once. A Move capture abandoned after two presses
        // keeps the Up and Down keys already bound and saved.
        if (Listening)
        {
            // A capture is waiting for the next key or button, which
            // arrives through OfferKey or OfferButton
            if (key == LauncherKey.Back) _capture.Clear();
            return;
        }
        // Rows is rebuilt on each read, so it is read once here.
        var rows = Rows;
        switch (key)
        {
            case LauncherKey.Back:
                Screen = LauncherScreen.Home;
                _confirmRestore = false;
                return;
            // (int)Tab indexes AllTabs, so OptionsTab values must run 0..n-1 in order. Adding the
            // length keeps the index non-negative when going back from tab 0.
            case LauncherKey.TabPrev:
                SelectTab(AllTabs[((int)Tab + AllTabs.Length - 1) % AllTabs.Length]);
                return;
            case LauncherKey.TabNext:
                SelectTab(AllTabs[((int)Tab + 1) % AllTabs.Length]);
                return;
            case LauncherKey.Up:
                MoveRow(-1, rows.Count);
                return;
            case LauncherKey.Down:
                MoveRow(1, rows.Count);
                return;
        }
        // Row is clamped in case the list is shorter than the stored index.
        var row = rows[Math.Min(Row, rows.Count - 1)];
        // Left gives -1, Right 1; any other key besides Select does nothing.
        var dir = key == LauncherKey.Left ? -1 : key == LauncherKey.Right ? 1 : 0;
        if (key == LauncherKey.Select || dir != 0) Adjust(row, key == LauncherKey.Select, dir);
    }

    private void MoveRow(int dir, int count)
    {
        _confirmRestore = false;
        // This wraps, e.g. with 9 rows, Up from row 0 goes to 8, and the window then starts at row
        // 3.
        Row = (Row + dir + count) % count;

        // The window follows the row and never disagrees with the
        // selection marker — the same contract Scroll holds from the
        // wheel.
        if (Row < RowScroll) RowScroll = Row;
        else if (Row >= RowScroll + VisibleRows) RowScroll = Row - VisibleRows + 1;
    }

    private void Adjust(OptionRow row, bool select, int dir)
    {
        switch (row.Kind)
        {
            default:
                return;
            case RowKind.Toggle:
                // Select flips the toggle; Left always turns it off and Right always turns it on.
                if (select) SetToggle(row.Id, !row.On);
                else SetToggle(row.Id, dir > 0);
                break;
            case RowKind.Choice:
                // Select steps a choice forward, like Right.
                SetChoice(row.Id, select ? 1 : dir);
                break;
            case RowKind.Bar:
                // Select does nothing on a bar; Left and Right step the level within 0..10.
                if (!select) SetVolume(row.Id, Math.Clamp(row.Level + dir, 0, 10));
                break;
            case RowKind.Keys:
                // Key rows only start a capture on Select; Left and Right are ignored.
                if (select) BeginCapture(row.Id);
                break;
            case RowKind.Button:
                if (select) Run(row.Id);
                break;
        }
    }

    private void SetToggle(RowId id, bool on)
    {
        var s = _settings;
        switch (id)
        {
            case RowId.ReduceAll: s.ReduceAll = on; break;
            case RowId.SoftFlash: s.SoftenBombFlash = on; break;
            case RowId.ReduceShake: s.ReduceShake = on; break;
            case RowId.NoLines: s.RemoveTitleLines = on; break;
            case RowId.Warning: s.PhotosensitivityWarning = on; break;
            case RowId.Fullscreen:
                s.Fullscreen = on;
                break;
            case RowId.IntegerScale: s.IntegerScale = on; break;
            case RowId.Numpad: s.Numpad = on; break;
            case RowId.RecordArt: s.RecordMissingArt = on; break;
            // Ids without a toggle return without bumping Revision or saving.
            default: return;
        }
        Changed();
    }

    private void SetChoice(RowId id, int step)
    {
        var s = _settings;
        switch (id)
        {
            // Three-way cycles wrap both ways, e.g. 0 stepped by -1 gives (0 - 1 + 3) % 3 = 2. The
            // font choice flips whatever the direction.
            case RowId.WindowSize: s.WindowScale = (s.WindowScale + step + 3) % 3; break;
            case RowId.Filter: s.Filter = (s.Filter + step + 3) % 3; break;
            case RowId.Font: s.PreferFontRom = !s.PreferFontRom; break;
            case RowId.Language:
                SetLanguage(Language == LauncherLanguage.Japanese ? LauncherLanguage.English : LauncherLanguage.Japanese);
                // SetLanguage already saves but does not bump Revision, so it is bumped here and
                // Changed is skipped.
                Revision++;
                return;
            default: return;
        }
        Changed();
    }

    /// <summary>
    /// Runs a button row; Restore arms on the first press and resets
    /// on the second.
    /// </summary>
    private void Run(RowId id)
    {
        switch (id)
        {
            case RowId.OpenFolder:
                _services?.OpenDataFolder();
                break;
            case RowId.Restore:
                // Any row move, hover, tab change or Back in between disarms Restore, so the reset
                // needs two presses in a row.
                if (!_confirmRestore)
                {
                    _confirmRestore = true;
                    break;
                }
                _confirmRestore = false;
                // Bindings are reset and saved only when attached; the settings are saved through
                // Changed.
                _settings.ResetToDefaults();
                if (_bindings is not null)
                {
                    _bindings.ResetToDefaults();
                    SaveBindings();
                }
                Changed();
                break;
            case RowId.Report:
                _services?.RefreshReport();
                // Without services, the report still opens, with no lines.
                ReportLines = _services?.ReportLines() ?? Array.Empty<string>();
                ShowingReport = true;
                break;
            case RowId.LocateFontRom:
                var picked = _services?.PickFontRom();
                // A null pick leaves the path unchanged and saves nothing.
                if (picked is not null)
                {
                    _settings.FontRomPath = picked;
                    Changed();
                }
                break;
            case RowId.RecordArt:
                break;
        }
    }

    private void BeginCapture(RowId id)
    {
        // Starting a capture replaces any one still pending.
        _capture.Clear();
        switch (id)
        {
            case RowId.Move:
                // One pass in reference order, a press per direction
                _capture.Enqueue(CaptureTarget.Up);
                _capture.Enqueue(CaptureTarget.Down);
                _capture.Enqueue(CaptureTarget.Left);
                _capture.Enqueue(CaptureTarget.Right);
                break;
            case RowId.Shot:
                _capture.Enqueue(CaptureTarget.Shot);
                break;
            case RowId.Bomb:
                _capture.Enqueue(CaptureTarget.Bomb);
                break;
            case RowId.Pause:
                _capture.Enqueue(CaptureTarget.Pause);
                break;
            case RowId.PadShot:
                _capture.Enqueue(CaptureTarget.PadShot);
                break;
            case RowId.PadBomb:
                _capture.Enqueue(CaptureTarget.PadBomb);
                break;
            case RowId.PadPause:
                _capture.Enqueue(CaptureTarget.PadPause);
                break;
        }
    }

    /// <summary>
    /// One key for an open key capture; Escape is never bound.
    /// Bindings apply immediately and are written out at once.
    /// </summary>
    public void OfferKey(Keys key)
    {
        // Escape never binds and leaves the capture open. Keys are ignored during a pad capture,
        // and nothing is consumed without bindings.
        if (!Listening || ListeningForButton ||
            _bindings is null || key == Keys.Escape) return;
        // Dequeuing advances a Move capture to the next direction. Only key targets reach this
        // point, so the default arm is Pause.
        var button = _capture.Dequeue() switch
        {
            CaptureTarget.Up => GameButtons.Up,
            CaptureTarget.Down => GameButtons.Down,
            CaptureTarget.Left => GameButtons.Left,
            CaptureTarget.Right => GameButtons.Right,
            CaptureTarget.Shot => GameButtons.Shot,
            CaptureTarget.Bomb => GameButtons.Bomb,
            _ => GameButtons.Pause,
        };
        // The key replaces every key bound to that button.
        _bindings.Keyboard[button] = new[] { key };
        SaveBindings();
        Revision++;
    }

    /// <summary>
    /// One gamepad button for an open pad row capture; the binding is
    /// replaced, never added to.
    /// </summary>
    public void OfferButton(Buttons button)
    {
        // ListeningForButton implies a non-empty queue, so Dequeue cannot fail.
        if (!ListeningForButton || _bindings is null) return;
        var target = _capture.Dequeue() switch
        {
            CaptureTarget.PadShot => GameButtons.Shot,
            CaptureTarget.PadBomb => GameButtons.Bomb,
            _ => GameButtons.Pause,
        };
        _bindings.Gamepad[target] = new[] { button };
        SaveBindings();
        Revision++;
    }

    private void SaveBindings()
    {
        // Only I/O and access failures are logged and swallowed, leaving the new binding in effect
        // for this session; other exceptions propagate.
        try
        {
            _bindings?.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Could not save input.local.json: " + ex.Message);
        }
    }

    private string OnOff(bool on) => Text(on ? TextId.ValOn : TextId.ValOff);

    private enum CaptureTarget { Up, Down, Left, Right, Shot, Bomb, Pause, PadShot, PadBomb, PadPause }
}
