using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Th01.Audio;
using Th01.Audio.Playback;
using Th01.Core.Graphics;
using Th01.Core.Input;
using Th01.Core.Timing;
using Th01.Assets;
using Th01.Platform.MonoGame.Launcher;

namespace Th01.Platform.MonoGame;

/// <summary>
/// The MonoGame front end. It owns the window and the wall clock, but every
/// decision about the game (timing, randomness, what gets drawn) lives in the
/// pure layers below, so it shows the same thing on any machine.
/// </summary>
public sealed class Th01Game : Game
{
    private readonly GraphicsDeviceManager _graphics;
    private readonly Framebuffer _fb = new();
    /// <summary>
    /// One uint per pixel of the 640x400 texture.
    /// </summary>
    private readonly uint[] _rgba = new uint[Framebuffer.Width * Framebuffer.Height];
    private readonly FixedTimestep _timestep = new(5);
    private readonly InputBindings _bindings = InputBindings.Load();
    private readonly RateCounter _tickRate = new();
    private readonly string _scriptPath = Path.Combine(Directory.GetCurrentDirectory(), InputScript.FileName);
    private readonly Func<GameFlow>? _flowFactory;

    private GameFlow? _flow;
    private ScaleMode _scaleMode;
    private bool _showDebug;
    private KeyboardState _prevKb;
    private string _status = "test pattern";
    private const string BaseTitle = "Th01 (unofficial fan port)";
    private const string GameTitle = "Touhou Reiiden ~ Highly Responsive to Prayers";

    // F7 recording and F8 replay.
    private InputScript? _recording;
    private InputScript? _replay;
    private int _flowTick;

    // Presentation: the frame is computed on the CPU, uploaded as a texture
    // and drawn by the presenter.
    private Texture2D _tex = null!;
    private SpriteBatch _batch = null!;
    private ImagePresenter _presenter = null!;

    // F12.
    private bool _screenshotRequested;
    public string? ScreenshotDirectory { get; init; }

    private int _filter;

    // The bit rendered launcher: its own canvas, its own
    // texture, its own input, drawn through the same presenter as the game.
    private Texture2D _ltex = null!;
    private readonly LauncherCanvas _lcanvas = new();
    /// <summary>
    /// One uint per pixel of the 1280x720 launcher texture.
    /// </summary>
    private readonly uint[] _lrgba = new uint[LauncherCanvas.Width * LauncherCanvas.Height];
    private LauncherApplier _applier;
    private bool _inLauncher;
    private readonly LauncherInputState _linput = new();
    private readonly LauncherHitMap _hits = new();
    private MouseState _lprevMouse;
    private bool _mouseSeen;

    // Keys and buttons only, so listening for a key is never stolen by the menu.
    private KeyboardState _lprevKb;
    private GamePadState _lprevPad;
    private bool _lwasListening;
    private bool _lwaitRelease;

    /// <summary>
    /// Starts on the bit rendered launcher, like the game's own menu, and asks
    /// for the game with <see cref="ShowLauncher"/> = <c>false</c>.
    /// </summary>
    public bool ShowLauncher { get; init; } = true;

    /// <summary>The launcher's own persistence and library; null runs the bare port.</summary>
    public LauncherModel? Launcher { get; init; }

    /// <summary>The game's mixer, adjusted live by the launcher's volume sliders.</summary>
    public AudioMixer? Mixer { get; init; }

    /// <summary>The launcher's fonts, configured from its settings.</summary>
    public LauncherFonts? Fonts { get; init; }

    /// <summary>Re-reads the selected game's directory.</summary>
    public Func<string?>? GameFolder { get; init; }

    /// <summary>The launcher's services, told about the connected gamepad.</summary>
    public LauncherServices? LauncherSvc { get; init; }

    /// <summary>Picks the game folder when the launcher asks for one.</summary>
    public IGameChooser? GameChooser { get; init; }

    /// <summary>Opens the folder choice the first time the launcher appears.</summary>
    public bool OpenChooserAtStart { get; init; }

    /// <summary>The launcher's bitmap font; without it the launcher is skipped.</summary>
    public IFontSource? LauncherFont { get; init; }

    public Th01Game(Func<GameFlow>? flowFactory = null)
    {
        _flowFactory = flowFactory;
        // Surface reads game._graphics only when its members are called, which is after this
        // constructor has assigned it.
        _applier = new LauncherApplier(new Surface(this));
        _graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = 1280,
            PreferredBackBufferHeight = 800,
            SynchronizeWithVerticalRetrace = true,
            // Full screen stays borderless on the current desktop mode,
            // without a hardware mode change.
            HardwareModeSwitch = false,
        };
        // MonoGame calls Update once per drawn frame with the real elapsed time; the fixed game
        // rate comes only from _timestep.Advance.
        IsFixedTimeStep = false;
        Window.AllowUserResizing = true;
        UpdateTitle();
    }

    /// <summary>
    /// A failure raised inside a frame callback.
    ///
    /// The frame callbacks catch and store it here and end the game, so the
    /// failure can be reported as what it was rather than escaping the
    /// frame loop.
    /// </summary>
    public Exception? Fatal { get; private set; }

    protected override void LoadContent()
    {
        _batch = new SpriteBatch(GraphicsDevice);
        _tex = new Texture2D(GraphicsDevice, Framebuffer.Width, Framebuffer.Height, false, SurfaceFormat.Color);
        _ltex = new Texture2D(GraphicsDevice, LauncherCanvas.Width, LauncherCanvas.Height, false, SurfaceFormat.Color);
        _presenter = new ImagePresenter(GraphicsDevice);
        // Attached before the first apply, so the applier sees the loaded settings.
        if (Launcher != null) Launcher.Attach(LauncherSvc, _bindings, () => GameSettings.Load(null, GameFolder?.Invoke()));
        ApplyLauncherSettings();

        // The launcher needs both its model and its font; without either the game starts directly.
        _inLauncher = ShowLauncher && Launcher != null && LauncherFont != null;
        if (_inLauncher)
        {
            _status = "launcher";
            UpdateTitle();
            // When asked, the folder choice opens on its own.
            if (OpenChooserAtStart)
                Launcher!.ApplyChoice(GameChooser?.Choose());
        }
        else
        {
            StartFlow();
        }
    }

    private void StartFlow()
    {
        _flowTick = 0;
        _flow = null;
        if (_flowFactory != null)
        {
            try
            {
                _flow = _flowFactory();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Could not start the game, showing the test pattern instead: " + e.Message);
                _status = "test pattern (could not start the game: see console)";
            }
        }

        if (_flow == null)
        {
            TestPattern.Draw(_fb);
            // After a failed start the status keeps the failure message and is not reset to the
            // plain test pattern.
            if (_flowFactory == null) _status = "test pattern";
        }
        else
        {
            _status = "running";
        }
        UpdateTitle();
    }

    protected override void Update(GameTime gameTime)
    {
        try
        {
        // TimeSpan ticks are 100 ns, so dividing by 10 gives microseconds: a 16.67 ms frame is
        // 166,700 ticks, or 16,670 µs.
        long elapsedUs = gameTime.ElapsedGameTime.Ticks / 10;
        var kb = Keyboard.GetState();
        HandleHotkeys(kb);
        // Saved after the hotkeys, so each F key fires once per press, in the launcher as well as
        // in the game.
        _prevKb = kb;

        // Raw stick values; the launcher applies its own 0.5 threshold.
        var pad = GamePad.GetState(PlayerIndex.One, GamePadDeadZone.None);

        // The launcher is the game's own menu: it has its
        // own input, its own frames and no recording or replay.
        IsMouseVisible = _inLauncher;
        if (_inLauncher)
        {
            UpdateLauncher(kb, pad, elapsedUs);
            AudioOutput?.Update();
            base.Update(gameTime);
            return;
        }

        var live = _bindings.Poll(kb, pad);
        if (kb.IsKeyDown(Keys.Escape))
        {
            // Escape quits, unless the current screen uses it itself.
            if (_flow is not { EscapeQuits: false })
            {
                Exit();
                return;
            }
        }

        // The timestep advances even without a flow, and the loop stops at the first tick that
        // asks to quit.
        int n = _timestep.Advance(elapsedUs);
        if (_flow != null)
        {
            for (int i = 0; i < n && !_flow.QuitRequested; i++)
                _flow.Tick(NextInput(live));
        }
        if (_flow?.QuitRequested == true)
        {
            Exit();
            return;
        }

        _tickRate.Add(n, elapsedUs);
        if (_showDebug) UpdateTitle();
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
        // Audio keeps updating on a frame whose game code failed.
        AudioOutput?.Update();
        base.Update(gameTime);
    }

    /// <summary>Hands the current settings to the applier, which skips what did not change.</summary>
    private void ApplyLauncherSettings()
    {
        if (Launcher == null) return;
        // The revision lets the applier tell which settings changed.
        _applier.Apply(Launcher.Settings, Launcher.Revision, GameFolder?.Invoke());
    }

    /// <summary>
    /// Drives the launcher's hit map by the mouse: hover without
    /// stealing keyboard focus, a left click to activate, a right click or the
    /// wheel to move along a row.
    /// </summary>
    private bool HandleLauncherMouse(long elapsedUs)
    {
        var mouse = Mouse.GetState();
        var prev = _lprevMouse;
        bool hadPrev = _mouseSeen;
        _lprevMouse = mouse;
        _mouseSeen = true;
        // The first frame only records a baseline. Comparing against a default MouseState would
        // read a held button or a nonzero wheel value as a fresh event. The state is still stored
        // while the window is inactive, so regaining focus does not replay stale deltas.
        if (!hadPrev || !IsActive) return false;

        var vp = GraphicsDevice.Viewport;
        var point = LauncherViewport.ToCanvas(mouse.X, mouse.Y, vp.Width, vp.Height);
        // A position outside the canvas gives no target.
        var target = point.HasValue ? _hits.At(point.Value.X, point.Value.Y) : null;

        if (mouse.X != prev.X || mouse.Y != prev.Y) Launcher!.Hover(target);
        int wheel = mouse.ScrollWheelValue - prev.ScrollWheelValue;
        // Wheel up (a positive delta) moves by -1.
        if (wheel != 0) Launcher!.Scroll(wheel > 0 ? -1 : 1);

        var result = LauncherResult.None;
        if (mouse.LeftButton == ButtonState.Pressed && prev.LeftButton == ButtonState.Released)
            result = Launcher!.Click(target, right: false);
        if (mouse.RightButton == ButtonState.Pressed && prev.RightButton == ButtonState.Released)
        {
            var r = Launcher!.Click(target, right: true);
            // When both buttons go down on the same frame, the left click's result wins.
            if (result == LauncherResult.None) result = r;
        }
        switch (result)
        {
            case LauncherResult.Play:
                _inLauncher = false;
                StartFlow();
                return true;
            case LauncherResult.Quit:
                Exit();
                return true;
            case LauncherResult.ChooseGame:
                Launcher!.ApplyChoice(GameChooser?.Choose());
                break;
        }
        return false;
    }

    private void UpdateLauncher(KeyboardState kb, GamePadState pad, long elapsedUs)
    {
        if (LauncherSvc != null)
        {
            LauncherSvc.GamepadConnected = pad.IsConnected;
            // Capabilities are queried only for a connected pad.
            LauncherSvc.GamepadName = pad.IsConnected ? GamePad.GetCapabilities(PlayerIndex.One).DisplayName : null;
        }
        // Runs every launcher frame, so slider changes reach the mixer and window live.
        ApplyLauncherSettings();
        // A Play or Quit from the mouse ends the frame before any keyboard handling.
        if (HandleLauncherMouse(elapsedUs)) return;

        var pressed = LauncherKey.None;
        if (Launcher!.Listening)
        {
            _lwasListening = true;
            if (IsPressed(Keys.Escape))
                pressed |= LauncherKey.Back;
            else if (Launcher.ListeningForButton)
            {
                // Only the first newly pressed button, in enum order, is offered, and None is
                // skipped.
                foreach (Buttons b in Enum.GetValues<Buttons>())
                {
                    if (b == Buttons.None) continue;
                    if (pad.IsButtonDown(b) && !_lprevPad.IsButtonDown(b))
                    {
                        Launcher.OfferButton(b);
                        break;
                    }
                }
            }
            else
            {
                // Only the first key not already down last frame is offered.
                foreach (var k in kb.GetPressedKeys())
                {
                    if (!_lprevKb.IsKeyDown(k))
                    {
                        Launcher.OfferKey(k);
                        break;
                    }
                }
            }
            _lprevKb = kb;
            _lprevPad = pad;
            // The key press the player made to leave listening must not reach
            // the row under the cursor as well.
            if (pressed == LauncherKey.None)
            {
                _linput.Step(LauncherKey.None);
                // The ticks that fell due while listening are consumed and dropped, so they do not
                // run as a burst once listening ends.
                _timestep.Advance(elapsedUs);
                return;
            }
        }

        // The D-pad and a stick push past half travel set the same direction, and both can apply
        // on one frame.
        if (IsPressed(Keys.Up) || IsPadPressed(Buttons.DPadUp) || pad.ThumbSticks.Left.Y > 0.5f) pressed |= LauncherKey.Up;
        if (IsPressed(Keys.Down) || IsPadPressed(Buttons.DPadDown) || pad.ThumbSticks.Left.Y < -0.5f) pressed |= LauncherKey.Down;
        if (IsPressed(Keys.Left) || IsPadPressed(Buttons.DPadLeft) || pad.ThumbSticks.Left.X < -0.5f) pressed |= LauncherKey.Left;
        if (IsPressed(Keys.Right) || IsPadPressed(Buttons.DPadRight) || pad.ThumbSticks.Left.X > 0.5f) pressed |= LauncherKey.Right;
        if (IsPressed(Keys.Z, Keys.Enter) || IsPadPressed(Buttons.A)) pressed |= LauncherKey.Select;
        if (IsPressed(Keys.X, Keys.Escape) || IsPadPressed(Buttons.B)) pressed |= LauncherKey.Back;
        if (IsPressed(Keys.Q) || IsPadPressed(Buttons.LeftShoulder)) pressed |= LauncherKey.TabPrev;
        if (IsPressed(Keys.E) || IsPadPressed(Buttons.RightShoulder)) pressed |= LauncherKey.TabNext;

        _lprevKb = kb;
        _lprevPad = pad;

        // Leaving the listening state with an edge still held elsewhere must
        // not turn into a press on the next menu frame.
        if (_lwasListening && !Launcher.Listening) { _lwasListening = false; _lwaitRelease = true; }
        if (_lwaitRelease)
        {
            if (pressed != LauncherKey.None) pressed = LauncherKey.None;
            else _lwaitRelease = false;
        }

        int n = _timestep.Advance(elapsedUs);
        // The frame's keys go only to the first due tick, so one frame counts once. Later ticks
        // leave the input state alone: stepping it with nothing held would make a key still held
        // next frame count again.
        for (int i = 0; i < n; i++)
        {
            Launcher.Step();
            var edges = i == 0 ? _linput.Step(pressed) : LauncherKey.None;
            // Keys are handled in enum order, and Play, Quit or ChooseGame end the frame.
            foreach (LauncherKey k in Enum.GetValues<LauncherKey>())
            {
                if (k == LauncherKey.None || !edges.HasFlag(k)) continue;
                switch (Launcher.Press(k))
                {
                    case LauncherResult.Play:
                        _inLauncher = false;
                        StartFlow();
                        return;
                    case LauncherResult.Quit:
                        Exit();
                        return;
                    case LauncherResult.ChooseGame:
                        Launcher.ApplyChoice(GameChooser?.Choose());
                        return;
                }
            }
        }

        // Held state; the press edges come from _linput.Step.
        bool IsPadPressed(params Buttons[] b) => b.Any(pad.IsButtonDown);
        bool IsPressed(params Keys[] keys) => keys.Any(kb.IsKeyDown);
    }

    /// <summary>
    /// The next frame's input: the player's, unless a loaded script is
    /// driving. Recording and replaying happen at the game's own rate.
    /// </summary>
    private GameButtons NextInput(GameButtons live)
    {
        var input = live;
        if (_replay != null)
        {
            // _flowTick is reset to 0 by StartFlow, so the script is indexed from the first tick
            // of a fresh flow. Past its end, the game falls back to live input.
            if (_flowTick < _replay.TickCount)
            {
                input = _replay.At(_flowTick);
            }
            else
            {
                _replay = null;
                _status = "replay finished, live input";
                UpdateTitle();
            }
        }
        // Only the input actually fed to the flow is recorded.
        _recording?.Append(input);
        _flowTick++;
        return input;
    }

    private void HandleHotkeys(KeyboardState kb)
    {
        bool Pressed(Keys k) => kb.IsKeyDown(k) && !_prevKb.IsKeyDown(k);

        if (Pressed(Keys.F11))
        {
            _graphics.ToggleFullScreen();
            Launcher?.SetFullscreen(_graphics.IsFullScreen);
        }
        if (Pressed(Keys.F10))
        {
            // Cycles through ScaleMode values 0, 1 and 2.
            _scaleMode = (ScaleMode)(((int)_scaleMode + 1) % 3);
            _status = $"scale: {_scaleMode}";
            UpdateTitle();
        }
        if (Pressed(Keys.F5))
        {
            _timestep.Paused = !_timestep.Paused;
            UpdateTitle();
        }
        if (Pressed(Keys.F6))
        {
            // F6 always leaves the game paused and advances a single step.
            _timestep.Paused = true;
            _timestep.RequestStep();
            UpdateTitle();
        }
        if (Pressed(Keys.F12)) _screenshotRequested = true;
        if (Pressed(Keys.F9))
            SaveMissingArt();
        if (Pressed(Keys.F3))
        {
            _showDebug = !_showDebug;
            UpdateTitle();
        }
        if (Pressed(Keys.F7) && _flow != null) ToggleRecording();
        if (Pressed(Keys.F8) && _flow != null) StartReplay();
    }

    private void ToggleRecording()
    {
        if (_recording != null)
        {
            try
            {
                _recording.Save(_scriptPath);
                _status = $"saved {_recording.TickCount} ticks to input-script.local.json";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _status = "could not save the input script";
                Console.Error.WriteLine($"Could not save {_scriptPath}: {e.Message}");
            }
            // The recording is dropped even when the save failed.
            _recording = null;
        }
        else
        {
            // A recording starts from a fresh flow at tick 0 so a replay lines up tick for tick.
            // StartFlow comes first because it overwrites _status.
            StartFlow();
            _replay = null;
            _recording = new InputScript();
            _status = "RECORDING (F7 to stop and save)";
        }
        UpdateTitle();
    }

    private void StartReplay()
    {
        // Starting a replay discards any unsaved recording.
        _recording = null;
        var script = InputScript.TryLoad(_scriptPath, out var error);
        if (script == null)
        {
            _status = "cannot replay: " + error;
            Console.Error.WriteLine(_status);
            UpdateTitle();
            return;
        }
        // The flow is restarted before the script is attached; StartFlow's status is then
        // replaced.
        StartFlow();
        _replay = script;
        _status = $"replaying {script.TickCount} ticks";
        UpdateTitle();
    }

    /// <summary>
    /// Draws one frame of the custom launcher over the black backdrop, fitted
    /// to the window.
    /// </summary>
    private void DrawLauncher()
    {
        LauncherView.Render(Launcher!, _lcanvas, LauncherFont!, _hits);
        _lcanvas.ToRgba(_lrgba);
        _ltex.SetData(_lrgba);

        var vp = GraphicsDevice.Viewport;
        var (x, y, w, h) = LauncherViewport.Fit(vp.Width, vp.Height);
        _presenter.Present(_batch, _ltex, new Rectangle(x, y, w, h), (ImageFilter)Launcher!.Settings.Filter);
    }

    protected override void Draw(GameTime gameTime)
    {
        try
        {
        GraphicsDevice.Clear(Color.Black);

        // Returning here skips the base.Draw below, so it still runs once per frame.
        if (_inLauncher) { DrawLauncher(); base.Draw(gameTime); return; }

        _flow?.Render(_fb);

        _fb.ToRgba(_rgba);
        // Framebuffer is ARGB in memory; the backbuffer expects RGBA bytes.
        for (int i = 0; i < _rgba.Length; i++)
        {
            uint p = _rgba[i];
            // Alpha and green stay put while the low byte and bits 16 to 23 trade places:
            // 0xFF112233 becomes 0xFF332211.
            _rgba[i] = (p & 0xFF00FF00u) | ((p & 0xFFu) << 16) | ((p >> 16) & 0xFFu);
        }
        _tex.SetData(_rgba);

        // Captures the 640x400 frame as uploaded, before any presentation,
        // even in an upscaled full screen mode.
        if (_screenshotRequested)
        {
            // Cleared before saving, so a failed save is not retried every frame.
            _screenshotRequested = false;
            SaveScreenshot();
        }

        var vp = GraphicsDevice.Viewport;
        var r = ViewportLayout.Compute(vp.Width, vp.Height, _scaleMode);
        var rect = new Rectangle(r.X, r.Y, r.Width, r.Height);

        // The presenter draws the frame into the rectangle chosen by the
        // scale mode, with the filter the launcher selected.
        _presenter.Present(_batch, _tex, rect, (ImageFilter)_filter);
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
        base.Draw(gameTime);
    }

    /// <summary>F9: writes the list of unresolved assets for this game folder.</summary>
    private void SaveMissingArt()
    {
        if (MissingArt == null || MissingArtPath == null) return;
        if (MissingArt.Save(MissingArtPath))
            _status = $"{MissingArt.Count} missing art item(s) written to {MissingArtPath}";
        else
            _status = MissingArt.Count == 0 ? "no missing art so far" : "could not write the missing art list";
        Console.WriteLine(_status);
        UpdateTitle();
    }

    protected override void OnExiting(object sender, ExitingEventArgs args)
    {
        // With no launcher, missing art is written on exit by default.
        if (Launcher?.Settings.RecordMissingArt ?? true)
        {
            if (MissingArt is { Count: > 0 } && MissingArtPath != null && MissingArt.Save(MissingArtPath))
                Console.WriteLine($"{MissingArt.Count} missing art item(s) written to {MissingArtPath}");
        }
        base.OnExiting(sender, args);
    }

    private void SaveScreenshot()
    {
        if (ScreenshotDirectory == null) return;
        try
        {
            Directory.CreateDirectory(ScreenshotDirectory);
            // The stamp goes down to milliseconds, so quick repeated screenshots get different
            // names.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            string path = Path.Combine(ScreenshotDirectory, $"reiiden-{stamp}.png");
            using (var file = File.Create(path))
                _tex.SaveAsPng(file, Framebuffer.Width, Framebuffer.Height);
            _status = "screenshot saved: " + path;
            Console.WriteLine(_status);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _status = "could not save the screenshot";
            Console.Error.WriteLine("Could not save a screenshot to " + ScreenshotDirectory + ": " + e.Message);
        }
        UpdateTitle();
    }

    private void UpdateTitle()
    {
        // Without a flow the base title always carries the status; with a flow the status is added
        // only when it is not "running".
        string title = _flow == null ? BaseTitle + " - " + _status : GameTitle;
        if (_flow != null && _status != "running") title += " - " + _status;
        if (_timestep.Paused) title += " [PAUSED]";
        if (_showDebug)
            title += $" | {_tickRate.PerSecond} ticks/s (target {TickRate.Hz:F2}) | {_tickRate.Total} ticks";
        Window.Title = title;
    }

    private void Fail(Exception e)
    {
        // Only the first failure is kept and reported.
        if (Fatal != null) return;
        Fatal = e;
        Exit();
    }

    private sealed class Surface : ILauncherSurface
    {
        private readonly Th01Game game;
        public Surface(Th01Game g) { game = g; }
        // Read from the device, so a window that left fullscreen another way
        // (Alt+Enter, the player's own menu) does not leave the button lying.
        public bool IsFullscreen => game._graphics.IsFullScreen;
        public void SetFullscreen(bool on)
        {
            // ToggleFullScreen flips the state, so it is called only when the state differs.
            if (game._graphics.IsFullScreen != on) game._graphics.ToggleFullScreen();
        }
        public void SetWindowClientSize(int width, int height)
        {
            game._graphics.PreferredBackBufferWidth = width;
            game._graphics.PreferredBackBufferHeight = height;
            game._graphics.ApplyChanges();
        }
        /// <summary>
        /// F10 can change the same field afterwards.
        /// </summary>
        public void SetIntegerScale(bool on) { game._scaleMode = on ? ScaleMode.Integer : ScaleMode.Fit; }
        public void SetFilter(int filter) { game._filter = filter; }
        public void SetVolumes(float music, float effects)
        {
            if (game.Mixer == null) return;
            game.Mixer.MusicLevel = music;
            game.Mixer.EffectLevel = effects;
        }
        public void SetNumpad(bool on) { game._bindings.Numpad = on; }
        public void ConfigureFonts(string? romPath, bool preferRom, string? gameFolder) { game.Fonts?.Configure(romPath, preferRom, gameFolder); }
        public void SetRecordMissingArt(bool on) { if (game.MissingArt != null) game.MissingArt.Recording = on; }
    }

    /// <summary>
    /// The music and sound back end, updated once per frame; null runs without
    /// sound.
    /// </summary>
    public MonoGameAudioOutput? AudioOutput { get; init; }

    /// <summary>Everything the backgrounds did not cover, reported with F9 or on exit.</summary>
    public MissingArtLog? MissingArt { get; init; }
    public string? MissingArtPath { get; init; }
}
