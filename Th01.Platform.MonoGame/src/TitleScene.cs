using Th01.Assets;
using Th01.Assets.Text;
using Th01.Core.Audio;
using Th01.Core.Game;
using Th01.Core.Graphics;
using Th01.Core.Input;
using Th01.Core.Rng;

namespace Th01.Platform.MonoGame;

/// <summary>
/// The intro and title presentation, one 60 Hz tick at a time.
///
/// <para>
/// The intro pages: REIIDEN2.GRP is the flying shrine screen and REIIDEN3.GRP is
/// the burst of lines it sits behind. REIIDEN2 is drawn on page 1 and copied to
/// page 0, then REIIDEN3 is drawn over page 1 only. The title background is that
/// composite with OP_WIN.GRP pasted on, palette index 15 left transparent.
/// </para>
///
/// <para>
/// Two framebuffers come from the port's <see cref="VramPages"/>:
/// page0 is what's on screen, page1 is picture data only (so clearing onto
/// it never erases the background). Restore copies blocks from page1 into
/// page0.
/// </para>
/// <para>
/// Six phases:
/// <list type="bullet">
///   <item><description>
///     <see cref="Phase.FadeIn"/>: fade both pages in from black; the
///     title track is already started when music is on.
///   </description></item>
///   <item><description><see cref="Phase.Pause"/>: 84 ticks, the pause.</description></item>
///   <item><description>
///     <see cref="Phase.WhiteLines"/>: 100 ticks of VRAM-white lines,
///     two random rows per tick.
///   </description></item>
///   <item><description>
///     <see cref="Phase.Restore"/>: put both pictures back over the
///     written lines.
///   </description></item>
///   <item><description>
///     <see cref="Phase.HitKey"/>: "HIT KEY" blinks and
///     waits for any key; that key opens the menu.
///   </description></item>
///   <item><description><see cref="Phase.Menu"/>: the main, option and music menus.</description></item>
/// </list>
/// </para>
/// </summary>
public sealed partial class TitleScene
{
    /// <summary>Which menu is on screen.</summary>
    public enum Menu
    {
        /// <summary>The main rows.</summary>
        Main = 0,
        /// <summary>The option menu, drawn over the main screen.</summary>
        Option = 1,
        /// <summary>The music menu, drawn over the main screen.</summary>
        Music = 2,
        /// <summary>
        /// Just left the option menu: if the music setting changed, start or
        /// stop the title track, and wait fifteen ticks before the main
        /// menu reacts again.
        /// </summary>
        LeaveOptionDelay = 3,
        /// <summary>
        /// Left the music menu: nothing changed, so just the fifteen-tick
        /// wait, back to the option menu.
        /// </summary>
        LeaveMusicDelay = 4,
    }
    /// <summary>Which of the six phases is on screen now.</summary>
    public enum Phase
    {
        /// <summary>Fading both pages in from black.</summary>
        FadeIn = 0,
        /// <summary>The eighty-four-tick pause.</summary>
        Pause = 1,
        /// <summary>The white-line burst.</summary>
        WhiteLines = 2,
        /// <summary>Restoring both pictures over the written lines.</summary>
        Restore = 3,
        /// <summary>The title screen, waiting for a key.</summary>
        HitKey = 4,
        /// <summary>The menus.</summary>
        Menu = 5,
    }

    /// <summary>Tick where the background fade is complete.</summary>
    public const int FadeInTicks = 16;
    /// <summary>Ticks of pause before the white lines come in.</summary>
    public const int PauseTicks = 84;
    /// <summary>Ticks of white lines.</summary>
    public const int WhiteLineSteps = 100;
    /// <summary>First tick of the HIT KEY blink.</summary>
    public const int FirstHitKeyTick = 202;
    /// <summary>Blink period in ticks.</summary>
    public const int HitKeyPeriod = 70;
    /// <summary>Ticks of each period where "HIT KEY" is on screen.</summary>
    public const int HitKeyVisible = 50;
    /// <summary>Ticks the menu ignores input after leaving the option or music menu.</summary>
    public const int MenuSwitchDelay = 15;
    /// <summary>Menu box.</summary>
    public const int MenuLeft = 220, MenuCenterX = 316, MenuCenterY = 316, MenuW = 176;
    /// <summary>One choice row, down to just under one row further, padding included.</summary>
    public const int ChoicePaddedH = 20;
    /// <summary>The biggest number of rows any one menu uses, for the shared clear box height.</summary>
    public const int ChoiceCountMax = 5;
    /// <summary>The width of a main-menu choice box.</summary>
    public const int MainChoiceW = 144;
    /// <summary>The height of a glyph cell.</summary>
    public const int GlyphH = 16;
    /// <summary>Palette indices of the highlighted row and the other rows.</summary>
    public const byte ColActive = 15, ColInactive = 5;
    /// <summary>
    /// The music menu wraps its track index within 0..14, so MusicFiles and MusicTitles need at
    /// least fifteen entries.
    /// </summary>
    private const int TrackCount = 15;

    /// <summary>Draws the burst of lines with the game's own RNG.</summary>
    private IRand _rng = new IRand(0);
    private readonly IScreenImages _images;
    private readonly Th01.Core.Graphics.IFontSource _font;
    private readonly GameSettings _settings;
    private readonly TitleTexts _texts;
    private readonly ISoundSink _sound;
    private readonly Action<GameSettings> _save;
    private readonly bool _whiteLines;
    private readonly VramPages _pages = new VramPages(null, null);
    private readonly PaletteFader _fader = new PaletteFader();
    /// <summary>
    /// One flag per screen row. A row that has turned white is never picked again. The burst marks
    /// only 200 of the 400 rows, so the re-roll loops always find a free row.
    /// </summary>
    private readonly bool[] _drawnAt = new bool[Framebuffer.Height];
    private ArtFrame _windowImage;
    private bool _hasWindow;

    private GameButtons _prev;
    private int _phaseTick;
    private int _wait;
    private int _y1, _y2; // the two white rows needing a restore
    private int _hitKeyFrame;
    private int _menuSel;
    private int _musicSel;
    private bool _inThisMenu;
    private int _bgmModeAtEntry; // Music setting at the time the title opened; changed only on leaving the option menu
    /// <summary>The visible phase.</summary>
    public Phase CurrentPhase { get; private set; }
    /// <summary>
    /// A counter advanced once per menu tick that is not a wait tick; reset
    /// when the menu opens.
    /// </summary>
    public uint FrameRand { get; private set; }

    /// <summary>Which menu.</summary>
    public Menu CurrentMenu { get; private set; }

    /// <summary>
    /// The action the menu asked for, or <see cref="TitleAction.None"/>.
    /// </summary>
    public TitleAction Action { get; private set; }

    /// <summary>Drops back to no action; the host clears it once acted on.</summary>
    public void ClearAction()
    {
        this.Action = TitleAction.None;
    }

    /// <summary>The current highlighted row.</summary>
    public int MenuSelection => _menuSel;
    /// <summary>The selected music-menu track index.</summary>
    public int MusicSelection => _musicSel;
    /// <summary>True while HIT KEY is on screen.</summary>
    public bool HitKeyVisibleNow =>
        this.CurrentPhase == Phase.HitKey &&
        _hitKeyFrame > 0 && (_hitKeyFrame - 1) % HitKeyPeriod < HitKeyVisible;
    /// <param name="images">
    /// The intro and title pictures, from the game's <c>.GRP</c> files.
    /// </param>
    /// <param name="font">The game's title-screen typeface.</param>
    /// <param name="settings">Read on opening; the option menu writes back to it.</param>
    /// <param name="texts">The loaded title-screen texts.</param>
    /// <param name="sound">Plays or stops the title music track.</param>
    /// <param name="saveSettings">Saves an accepted option change.</param>
    /// <param name="whiteLines">
    /// <see langword="true"/> makes the white-line phase real.
    /// <see langword="false"/> skips its ticks and goes straight to the restore,
    /// leaving the pictures in place.
    /// </param>
    public TitleScene(
        IScreenImages images,
        Th01.Core.Graphics.IFontSource font,
        GameSettings settings,
        TitleTexts texts,
        ISoundSink sound = null,
        Action<GameSettings> saveSettings = null,
        bool whiteLines = true)
    {
        _whiteLines = whiteLines;
        _images = images;
        _font = font;
        _settings = settings;
        _texts = texts;
        _sound = sound;
        _save = saveSettings;
        // A 0/1 snapshot. LeaveOptionDelay compares the current setting with it, so toggling music
        // twice inside the option menu leaves the track untouched.
        _bgmModeAtEntry = settings.Music ? 1 : 0;
        this.Begin();
    }
    /// <summary>
    /// Starts the title track, draws both pictures and parks them at black.
    /// </summary>
    private void Begin()
    {
        // Started before the fade, so the track is already playing while the pictures come in.
        if (_settings.Music) _sound?.PlayBgm("REIMU.MDT");
        var page0 = _pages.Page0;
        var page1 = _pages.Page1;
        if (_images.TryLoad("REIIDEN2.GRP", out var shrine))
        {
            // The shrine goes on page 1 and is copied to page 0; the lines then go on page 1 only.
            page1.Clear(0);
            page1.ApplyPalette(shrine);
            page1.Draw(shrine, 0, 0);
            // Copied before REIIDEN3 is drawn, so page 0 shows the shrine alone and page 1 holds
            // shrine plus lines. Restore blocks bring the lines out of page 1.
            page0.CopyFrom(page1);
            if (_images.TryLoad("REIIDEN3.GRP", out var lines))
            {
                page1.Draw(lines, 0, 0);
            }
        }
        else
        {
            // A grey ramp, index i at level i on every channel, so text colours still differ when
            // REIIDEN2.GRP cannot be loaded.
            for (int i = 0; i < 16; i++)
            {
                page0.SetPalette4(i, i, i, i);
                page1.SetPalette4(i, i, i, i);
            }
        }
        // When OP_WIN.GRP is absent, _windowImage keeps its default and _hasWindow stops
        // OpenWindow from pasting it.
        _hasWindow = _images.TryLoad("OP_WIN.GRP", out _windowImage);
        _fader.FadeFrom(page0, 0, 0, 0, 0);
    }
    /// <summary>Advances one tick: the input is the game's <c>key_det</c>.</summary>
    public void Tick(GameButtons input)
    {
        // Only buttons newly down this tick count. A key held from the HIT KEY screen does not
        // repeat into the menu.
        var pressed = input & ~_prev; // edge-triggered, ESC included
        _prev = input;
        _phaseTick++;
        switch (this.CurrentPhase)
        {
            case Phase.FadeIn:
                {
                    _fader.Step();
                    // Step runs on phase ticks 1 to 16. On the 16th, Finish is called before the
                    // pause starts.
                    if (_phaseTick >= FadeInTicks)
                    {
                        _fader.Finish();
                        this.Next(Phase.Pause);
                    }
                }
                break;
            case Phase.Pause:
                if (_phaseTick >= PauseTicks)
                {
                    // With the burst turned off, the 100 line ticks are skipped and Restore
                    // follows the pause directly.
                    this.Next(_whiteLines ? Phase.WhiteLines : Phase.Restore);
                }

                break;
            case Phase.WhiteLines:
                this.WhiteLineStep();
                // Phase ticks 1..100 each whiten two rows. The last pair stays white until Restore
                // runs on the next tick.
                if (_phaseTick >= WhiteLineSteps)
                {
                    this.Next(Phase.Restore);
                }

                break;
            case Phase.Restore:
                _pages.RestoreAllPixels();
                // With the burst on, HIT KEY gets its first tick at 16 + 84 + 100 + 1 + 1 = 202
                // ticks after the start.
                this.Next(Phase.HitKey);
                break;
            case Phase.HitKey:

                // A key press opens the menu and skips drawing HIT KEY on this tick.
                if (pressed != 0)
                {
                    this.OpenWindow();
                    break;
                }
                this.HitKeyPut(_hitKeyFrame);
                // Advanced after drawing, so HitKeyVisibleNow tests _hitKeyFrame - 1, the frame
                // just drawn.
                _hitKeyFrame++;

                break;
            case Phase.Menu:
                this.MenuIteration(pressed, input);
                break;
        }
    }
    /// <summary>
    /// Every phase counts its own ticks from zero.
    /// </summary>
    private void Next(Phase p) { this.CurrentPhase = p; _phaseTick = 0; }
    /// <summary>One tick of the burst; two random rows turn white.</summary>
    private void WhiteLineStep()
    {
        // Put the two rows back first, then mark two more at random.
        _pages.Restore(0, _y1, Framebuffer.Width, 1);
        _pages.Restore(0, _y2, Framebuffer.Width, 1);
        // On the very first step _y1 and _y2 are still 0, so the restores above just rewrite row
        // 0.
        do { _y1 = _rng.Next() % Framebuffer.Height; }
        while (_drawnAt[_y1]);
        _drawnAt[_y1] = true;
        do { _y2 = _rng.Next() % Framebuffer.Height; }
        while (_drawnAt[_y2]);
        _drawnAt[_y2] = true;
        // Only page 0 is written, so page 1 still holds the row's picture for the next restore.
        _pages.Page0.FillRect(0, _y1, Framebuffer.Width, 1, 15);
        _pages.Page0.FillRect(0, _y2, Framebuffer.Width, 1, 15);
    }
    /// <summary>Left edge of "HIT KEY", centred on the screen.</summary>
    private int HitKeyLeft => 304 - Th01.Core.Graphics.TextRenderer.Measure(_font, _texts.HitKey) / 2;
    /// <summary>Top of a choice row in a menu of the given row count, centred on the menu box.</summary>
    private static int ChoiceTop(int choice, int count) =>
        MenuCenterY - count * ChoicePaddedH / 2 + choice * ChoicePaddedH;
    /// <summary>Draws or clears "HIT KEY" for one blink frame.</summary>
    private void HitKeyPut(int frame)
    {
        int left = this.HitKeyLeft;
        // ChoiceTop(0, 1) = 316 - 20 / 2 = 306, a one-row box centred on the menu centre.
        int top = ChoiceTop(0, 1);
        // Frames 0..49 of every 70 draw the text, and frames 50..69 put the background back.
        if (frame % HitKeyPeriod < HitKeyVisible)
        {
            this.DrawText(_pages.Page0, _texts.HitKey, left, top, ColActive, Weight.Bold);
            return;
        }
        _pages.Restore(left, top, Th01.Core.Graphics.TextRenderer.Measure(_font, _texts.HitKey), GlyphH);
    }
    private void OpenWindow()
    {
        _pages.RestoreAllPixels();
        if (_hasWindow)
        {
            // Index 15 of OP_WIN.GRP is the transparent colour, so the intro composite shows
            // through.
            _pages.Page0.BlitColorKey(_windowImage.Pixels.Span, _windowImage.Width, _windowImage.Height, 0, 0, 15);
        }
        // From here on, page 1 holds the composite with the window. Menu restores put back the
        // window, not the bare pictures.
        _pages.Page1.CopyPixelsFrom(_pages.Page0);
        this.FrameRand = 0;
        this.CurrentPhase = Phase.Menu;
        this.CurrentMenu = Menu.Main;
        _inThisMenu = false;
        _phaseTick = 0;
    }
    private void MenuIteration(GameButtons pressed, GameButtons held)
    {
        // Wait ticks return before FrameRand is advanced.
        if (_wait > 0)
        {
            _wait--;
            return; // No input checks during the wait.
        }
        switch (this.CurrentMenu)
        {
            case Menu.Main:
                this.MainMenu(pressed);
                break;
            case Menu.Option:
                this.OptionMenu(pressed);
                break;
            case Menu.Music:
                this.MusicMenu(pressed);
                break;
            case Menu.LeaveOptionDelay:
                // Only now does a changed music toggle actually touch the BGM, before the wait.
                int nowMode = _settings.Music ? 1 : 0;
                if (nowMode != _bgmModeAtEntry)
                {
                    // Turning music on stops first, so the title track always starts from its
                    // beginning.
                    if (nowMode == 0) _sound?.StopBgm();
                    else { _sound?.StopBgm(); _sound?.PlayBgm("REIMU.MDT"); }
                    _bgmModeAtEntry = nowMode;
                }
                // The main menu ignores input for fifteen ticks after this tick.
                _wait = MenuSwitchDelay;
                this.CurrentMenu = Menu.Main;
                _inThisMenu = false;
                break;
            case Menu.LeaveMusicDelay:
                _wait = MenuSwitchDelay;
                this.CurrentMenu = Menu.Option;
                _inThisMenu = false;
                break;
        }
        // Leave-delay ticks also count, since they are not wait ticks.
        this.FrameRand++;
    }
    private static bool IsOk(GameButtons pressed) => (pressed & GameButtons.Ok) != 0;
    private static bool IsCancel(GameButtons pressed) => (pressed & GameButtons.Cancel) != 0;
    private void Ring(GameButtons pressed, int max)
    {
        // Up from row 0 wraps to max, and Down from max wraps to 0.
        if ((pressed & GameButtons.Up) != 0) _menuSel = _menuSel - 1 < 0 ? max : _menuSel - 1;
        if ((pressed & GameButtons.Down) != 0) _menuSel = _menuSel + 1 > max ? 0 : _menuSel + 1;
    }
    private void MainMenu(GameButtons pressed)
    {
        int oldSel = _menuSel;
        if (!_inThisMenu)
        {
            _inThisMenu = true;
            this.DrawMain();
        }
        this.Ring(pressed, _texts.MainChoices.Length - 1);
        if (_menuSel != oldSel) this.DrawMain();
        if (IsOk(pressed))
        {
            // Rows beyond 3 do nothing on OK.
            switch (_menuSel)
            {
                case 0:
                    this.Action = TitleAction.Start;
                    break;
                case 1:
                    this.Action = TitleAction.Continue;
                    break;
                case 2:
                    this.CurrentMenu = Menu.Option;
                    _inThisMenu = false;
                    _menuSel = 0;
                    break;
                case 3:
                    this.Action = TitleAction.Quit;
                    break;
            }
        }
        // Checked after OK, so ESC pressed in the same tick as OK overrides the OK action with
        // Quit.
        if (IsCancel(pressed)) this.Action = TitleAction.Quit;
    }
    private void OptionMenu(GameButtons pressed)
    {
        int oldSel = _menuSel;
        if (!_inThisMenu)
        {
            // The main menu starts it at row 0; the music menu comes back to its own row.
            _inThisMenu = true;
            this.DrawOptions();
        }
        this.Ring(pressed, _texts.OptionChoices.Length - 1);
        int step = (pressed & GameButtons.Right) != 0 ? 1
            : (pressed & GameButtons.Left) != 0 ? -1 : 0;
        bool changed = false;
        if (step != 0)
        {
            switch (_menuSel)
            {
                case 0:
                    // Adding 4 keeps the sum non-negative before the modulo. For example, rank 0
                    // with Left gives (0 - 1 + 4) % 4 = 3.
                    _settings.Rank = (Th01.Core.Game.Rank)(((int)_settings.Rank + step + 4) % 4);
                    changed = true;
                    break;
                case 1:
                    // Left and Right both just flip the setting.
                    _settings.Music = !_settings.Music;
                    changed = true;
                    break;
                case 2: // 0..4
                    // Right from 4 gives (4 + 1 + 5) % 5 = 0, and Left from 0 gives (0 - 1 + 5) %
                    // 5 = 4.
                    _settings.LivesExtra = (_settings.LivesExtra + step + 4 + 1) % 5;
                    changed = true;
                    break;
            }
        }
        if (_menuSel != oldSel || changed) this.DrawOptions();
        // OK on row 4 and ESC both save, so ESC keeps the changes too.
        if ((IsOk(pressed) && _menuSel == 4) || IsCancel(pressed))
        {
            // The music change takes effect only on the LeaveOptionDelay tick that follows.
            _save?.Invoke(_settings);
            this.CurrentMenu = Menu.LeaveOptionDelay;
            _inThisMenu = false;
            // MainMenu does not reset the row, so the main menu comes back with row 2 highlighted.
            _menuSel = 2;
            return;
        }
        if (IsOk(pressed) && _menuSel == 3)
        {
            this.CurrentMenu = Menu.Music;
            _inThisMenu = false;
            _menuSel = 0;
        }
    }
    private void MusicMenu(GameButtons pressed)
    {
        int oldSel = _menuSel;
        bool changed = false;
        if (!_inThisMenu)
        {
            _inThisMenu = true;
            _menuSel = 0;
            oldSel = 0;
            // Forces the first draw even when nothing else changed.
            changed = true;
            // The OK that opened this menu from the option menu doesn't double as an action on its first pass.
            pressed &= ~GameButtons.Ok;
        }
        this.Ring(pressed, _texts.MusicChoices.Length - 1);
        // Left and Right step through tracks only while row 0 is highlighted.
        if (_menuSel == 0)
        {
            if ((pressed & GameButtons.Left) != 0)
            {
                _musicSel = _musicSel - 1 < 0 ? TrackCount - 1 : _musicSel - 1;
                changed = true;
            }
            if ((pressed & GameButtons.Right) != 0)
            {
                _musicSel = _musicSel + 1 >= TrackCount ? 0 : _musicSel + 1;
                changed = true;
            }
        }
        if (_menuSel != oldSel || changed) this.DrawMusic();
        if ((IsOk(pressed) && _menuSel == 1) || IsCancel(pressed))
        {
            this.CurrentMenu = Menu.LeaveMusicDelay;
            _inThisMenu = false;
            _menuSel = 3;
            return;
        }
        if (IsOk(pressed) && _menuSel == 0)
        {
            // Leaving the music menu never touches the BGM, so the chosen track keeps playing.
            _sound?.StopBgm();
            _sound?.PlayBgm(_texts.MusicFiles[_musicSel]);
        }
    }
    /// <summary>Draws text, thickened by repeating it shifted left for heavier weights.</summary>
    private void DrawText(Th01.Core.Graphics.Framebuffer fb, string text,
        int x, int y, byte color, Weight w)
    {
        // Heavy and Bold draw twice, Black three times, each copy one pixel further left. The last
        // draw lands at x.
        int shifts = w switch { Weight.Normal => 0, Weight.Black => 2, _ => 1 };
        for (int i = shifts; i >= 0; i--)
        {
            Th01.Core.Graphics.TextRenderer.DrawString(fb, _font, text, x - i, y, color);
        }
    }
    /// <summary>Puts the background back over the menu box of the given row count.</summary>
    private void UnputMenu(int rows)
    {
        // UnputMenu(5) covers y 266..365, 100 rows from 316 - 50.
        _pages.Restore(MenuLeft, ChoiceTop(0, rows), MenuW, rows * ChoicePaddedH);
    }
    private void DrawMain()
    {
        // Always the largest box, so rows of a taller menu drawn before are cleared too.
        this.UnputMenu(ChoiceCountMax);
        int count = _texts.MainChoices.Length;
        for (int i = 0; i < count; i++)
        {
            this.DrawText(_pages.Page0, _texts.MainChoices[i], 244, ChoiceTop(i, count),
                i == _menuSel ? ColActive : ColInactive, Weight.Black);
        }
    }
    private void DrawMusic()
    {
        this.UnputMenu(ChoiceCountMax);
        // ChoiceTop(0, 3) = 316 - 30 = 286, with rows at 286, 306 and 326.
        int top = ChoiceTop(0, 3);
        int left = 228;
        byte trackColor = _menuSel == 0 ? ColActive : ColInactive;
        byte backColor = _menuSel == 1 ? ColActive : ColInactive;
        // "00" pads the index, so track 7 reads "07".
        this.DrawText(_pages.Page0, _texts.MusicChoices[0] + _musicSel.ToString("00"), left, top, trackColor, Weight.Black);
        this.DrawText(_pages.Page0, _texts.MusicTitles[_musicSel], left, top + ChoicePaddedH, trackColor, Weight.Black);
        this.DrawText(_pages.Page0, _texts.MusicChoices[1], left, top + 2 * ChoicePaddedH, backColor, Weight.Black);
    }
    /// <summary>Copies the on-screen page into the given framebuffer.</summary>
    public void Render(Th01.Core.Graphics.Framebuffer fb)
    {
        fb.CopyFrom(_pages.Page0);
    }
    private enum Weight
    {
        Normal = 0,
        Heavy = 1,
        Bold = 2,
        Black = 3,
    }
}
