/*
 * Runs the screen state machine for the whole game. Tick takes one frame of buttons, works out
 * newly pressed buttons and repeated directions, and hands them to the current Screen's handler,
 * while Render draws that same Screen into a Framebuffer. GoTo is the one place that changes
 * Screen: it records the tick the screen began, which timeouts, the warning's minimum wait and the
 * fade-in count from, sets or stops music and builds a fresh TitleScene. A cleared session passes
 * its carry-over to the next stage, and a game over keeps its result so CONTINUE can resume from
 * it. Finished runs go to name entry or straight to the selected Rank's board, whose tables are
 * loaded on first use and saved through the score store.
 */
using System.Linq;
using Th01.Assets.Model;
using Th01.Audio.Playback;
using Th01.Core.Audio;
using Th01.Core.Game;
using Th01.Core.Graphics;
using Th01.Core.Input;
using Th01.Core.Sim;

namespace Th01.Platform.MonoGame;

/// <summary>
/// The whole game flow as plain logic: warning, logo, title, a chain
/// of stages with session handoff, game over, name entry and the
/// ranking board, plus the slideshow cutscenes. The title offers a
/// CONTINUE entry once a run has ended; the ranking board is the
/// record of the selected Rank. The renderer and the facade drive
/// the same object.
/// </summary>
public sealed class GameFlow
{
    /// <summary>
    /// All durations here are counted in Tick calls.
    /// </summary>
    public const int LogoTicks = 170;
    /// <summary>
    /// A press can skip the warning only after WarningMinTicks, and the warning ends by itself at
    /// WarningTicks.
    /// </summary>
    public const int WarningMinTicks = 90;
    public const int WarningTicks = 600;
    /// <summary>
    /// Clearing this stage starts the ending instead of loading another stage.
    /// </summary>
    public const int LastStage = 19;
    public const int LastPlayableStage = 19;
    public const int FadeTicks = 15;
    /// <summary>
    /// Letters the name entry cycles through; index 0 is a space, so index 1 is 'A'.
    /// </summary>
    private const string NameChars = " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-.";
    /// <summary>
    /// Only these buttons pass through the repeater; every other button acts on its press edge
    /// alone.
    /// </summary>
    private const GameButtons Dirs = GameButtons.Left | GameButtons.Right | GameButtons.Up | GameButtons.Down;

    private readonly IStageProvider _stages;
    private readonly IScreenImages _images;
    private readonly IFontSource _font;
    private readonly Action<GameSettings>? _saveSettings;
    private readonly IScoreStore _scores;
    private readonly ISoundSink? _sound;
    /// <summary>
    /// The running slideshow; when _afterShow is set, it runs instead of the usual return to the
    /// title once the slideshow ends.
    /// </summary>
    private Slideshow? _show;
    private Action? _afterShow;
    /// <summary>
    /// Note drawn under the ranking; a new game clears it.
    /// </summary>
    private string? _endNote;
    /// <summary>
    /// Buttons held on the previous Tick, used to find the ones newly pressed on this tick.
    /// </summary>
    private GameButtons _prevInput;
    private long _tick;
    /// <summary>
    /// Value of _tick when the current screen began.
    /// </summary>
    private long _screenStart;
    private TitleScene? _title;
    private readonly TitleTexts _titleTexts;
    private GameStart? _start;
    private GameSession? _game;
    private int _stageId;
    private int _route;
    private int _missTicks; // consecutive in-game ticks spent hit-stunned
    /// <summary>
    /// Result of the last game over; the title's CONTINUE only works while this is non-null.
    /// </summary>
    private GameOverResult? _continue;
    private SessionCarryOver? _lastCarry;
    /// <summary>
    /// 0 selects CONTINUE and 1 selects END.
    /// </summary>
    private int _gameOverSel;
    /// <summary>
    /// High-score tables indexed by (int)Rank, each filled on first use by TableFor.
    /// </summary>
    private readonly HiScoreTable?[] _tables = new HiScoreTable?[4];
    /// <summary>
    /// Continues used, counted per block of five stages: stages 0-4 go in slot 0 and so on up to
    /// 15-19 in slot 3. Their sum picks the ending slides.
    /// </summary>
    private readonly int[] _continues = new int[4];
    private NameEntry? _entry;
    private int _charIdx;
    /// <summary>
    /// Place, score, stage and route of the run being entered, kept from FinishRun until the name
    /// is inserted.
    /// </summary>
    private int _entryPlace;
    private uint _entryScore;
    private int _entryStage;
    private ScoreRoute _entryRoute;
    private HiScoreTable? _rankingTable;
    /// <summary>
    /// Row drawn bright on the ranking; -1 highlights no row.
    /// </summary>
    private int _rankingHighlight = -1;
    private readonly ButtonRepeater _repeat = new(14, 4);
    private readonly PaletteFader _fader = new();
    private readonly bool _screenShake;
    private readonly bool _titleLines;
    private readonly SlideEffects _slideEffects;

    /// <summary>Whether the given stage and route can be played.</summary>
    public static bool IsPlayable(int stageId, int route)
        => stageId is >= 0 and <= LastPlayableStage && (uint)route <= 1;

    public GameSettings Settings { get; }
    public Screen Screen { get; private set; }
    public GameSession? Game => _game;
    public bool QuitRequested { get; private set; }
    public long Ticks => _tick;

    /// <summary>Escape quits only on the title and the warning screen; elsewhere it is ignored.</summary>
    public bool EscapeQuits => Screen is Screen.Title or Screen.Warning;

    /// <summary>
    /// Start-up precedence: startCutscene wins over startStage, which wins over the warning. With
    /// none of the three, GoTo is never called here.
    /// </summary>
    public GameFlow(IStageProvider stages, IScreenImages images, IFontSource font,
        GameSettings settings, Action<GameSettings>? saveSettings = null, int? startStage = null,
        int route = 0, IScoreStore? scores = null, int? startCutscene = null,
        ISoundSink? sound = null, bool showWarning = false, TitleTexts? titleTexts = null,
        bool screenShake = true, bool titleLines = true, SlideEffects? slideEffects = null)
    {
        _slideEffects = slideEffects ?? SlideEffects.Original;
        _screenShake = screenShake;
        _titleLines = titleLines;
        _titleTexts = titleTexts ?? TitleTexts.Default;
        _sound = sound;
        _scores = scores ?? new MemoryScoreStore();
        _stages = stages;
        _images = images;
        _font = font;
        Settings = settings;
        _saveSettings = saveSettings;
        _route = route;
        if (startCutscene is { } cs)
        {
            // Values 4 and up play the ending: 5 and 7 take route 1 and the others route 0, and 6
            // or more record three continues in slot 1. Below 4, 1 plays the first ending's
            // slides, 3 the route-1 boss slides and any other value the route-0 boss slides.
            if (cs >= 4)
            {
                _continues[1] = cs >= 6 ? 3 : 0;
                StartEnding(cs is 5 or 7 ? 1 : 0, score: 0);
                return;
            }
            StartCutscene(cs == 1 ? Cutscenes.EndingOne() : Cutscenes.BossSlides(cs == 3 ? 1 : 0));
            return;
        }
        if (startStage is { } stage)
        {
            StartNewGame(stage);
            return;
        }
        if (showWarning)
            GoTo(Screen.Warning);
    }

    /// <summary>
    /// Loads a rank's table from the score store once and then reuses it, so name entry inserts
    /// into the same object that is later saved.
    /// </summary>
    public HiScoreTable TableFor(Rank rank) => _tables[(int)rank] ??= _scores.Load(rank);

    /// <summary>The current rank's first place: the HUD's high-score row starts from it, the verdict's champion is at least it.</summary>
    private uint BestScore => (uint)Math.Max(0, TableFor(Settings.Rank).Entries[0].Score);

    /// <summary>Start a slideshow cutscene.</summary>
    public void StartCutscene(IReadOnlyList<SlideStep> steps)
    {
        // _images also serves as the caption source when it implements ICaptionSource; otherwise
        // null is passed.
        _show = new Slideshow(_images, steps, _font, _images as ICaptionSource, _slideEffects);
        // A plain cutscene therefore returns to the title; StartEnding sets its own follow-up
        // after calling this.
        _afterShow = null;
        GoTo(Screen.Cutscene);
    }

    /// <summary>The ending sequence: the ending slides, the verdict screen when available, then the score entry.</summary>
    public void StartEnding(int route, uint score)
    {
        // The ending slides depend on the total of all four continue slots.
        var steps = new List<SlideStep>(Cutscenes.Ending(route, _continues.Sum()));
        if (_images is IVerdictSource { Verdict: { } verdict })
        {
            // The champion shown is the higher of the score and the
            // rank table's first place.
            var champ = Math.Max(score, BestScore);
            steps.AddRange(VerdictScreen.Steps(verdict, RankNames[(int)Settings.Rank], score, champ, _continues, route, _font));
        }
        StartCutscene(steps);
        // Once the slides are over, the run's score goes to the ranking.
        _afterShow = () => FinishRun(score, route == 1 ? 60 : 50, ScoreRoute.Clear, cleared: true);
    }

    /// <summary>The cutscene is over: run its follow-up action if there is one, otherwise return to the title.</summary>
    private void EndCutscene()
    {
        // The action is cleared before it runs, so it cannot run twice and cannot wipe out a
        // follow-up that it sets itself.
        var afterShow = _afterShow;
        _afterShow = null;
        if (afterShow is not null)
        {
            afterShow();
            return;
        }
        GoTo(Screen.Title);
    }

    public void Tick(GameButtons input)
    {
        _tick++;
        // Edges are buttons down now but not on the last tick; ok and cancel use them, so a held
        // button triggers only once.
        var edges = input & ~_prevInput;
        // The repeater is updated on every tick and every screen; only its direction bits are kept
        // for menu movement.
        var rep = _repeat.Update(input) & Dirs;
        _prevInput = input;
        bool ok = (edges & (GameButtons.Shot | GameButtons.Ok)) != 0;
        bool cancel = (edges & (GameButtons.Bomb | GameButtons.Cancel)) != 0;
        switch (Screen)
        {
            case Screen.Warning:
                // Example with the defaults: a press 50 ticks into the warning is ignored, one at
                // 90 or later moves on, and at 600 ticks the warning moves on by itself.
                long d = _tick - _screenStart;
                if (d >= WarningTicks || (d >= WarningMinTicks && (ok || cancel)))
                    GoTo(Screen.Logo);
                break;
            case Screen.Logo:
                // Unlike the warning, the logo has no minimum wait before a press can skip it.
                if (_tick - _screenStart >= LogoTicks || ok || cancel)
                    GoTo(Screen.Title);
                break;
            case Screen.Title:
                // The title receives the raw held buttons, not the edges worked out above.
                TickTitle(input);
                break;
            case Screen.InGame:
                TickGame(input);
                break;
            case Screen.GameOver:
                TickGameOver(rep, ok);
                break;
            case Screen.NameEntry:
                TickNameEntry(rep, ok, cancel);
                break;
            case Screen.Ranking:
                if (ok || cancel)
                    GoTo(Screen.Title);
                break;
            case Screen.Cutscene:
                // The slideshow advances before the check, and any ok or cancel press skips the
                // rest of it through EndCutscene.
                _show!.Tick();
                if (_show.Finished || ok || cancel)
                    EndCutscene();
                break;
        }
    }

    private void GoTo(Screen s)
    {
        Screen = s;
        // Each screen's timers and its fade-in count from this tick.
        _screenStart = _tick;
        // Slideshows play their own track; the title keeps its music
        // and the game screens keep the stage's; everything else
        // silences the music.
        if (s == Screen.Cutscene)
        {
            if (Settings.Music)
                _sound?.PlayBgm("IRIS.MDT");
        }
        else if (s != Screen.Title && s != Screen.InGame && s != Screen.GameOver)
            _sound?.StopBgm();
        // Every visit to the title builds a new TitleScene, so nothing from the previous visit
        // carries over.
        if (s == Screen.Title)
            _title = new TitleScene(_images, _font, Settings, _titleTexts, _sound, _saveSettings, _titleLines);
    }

    private void TickTitle(GameButtons input)
    {
        var t = _title!;
        t.Tick(input);
        switch (t.Action)
        {
            case TitleAction.Start:
                // Stage 0 starts with the title's FrameRand passed as the game's FrameRand.
                StartNewGame(0, t.FrameRand);
                break;
            // This guarded case must come before the plain Continue case, which catches CONTINUE
            // when there is no result yet.
            case TitleAction.Continue when _continue is not null:
                StartContinue();
                break;
            // With nothing to continue, the action is cleared and the title stays up.
            case TitleAction.Continue:
                t.ClearAction();
                break;
            case TitleAction.Quit:
                // The flow keeps running; the caller reads the flag.
                QuitRequested = true;
                break;
        }
    }

    private void StartNewGame(int stageId, uint? titleFrameRand = null)
    {
        // A new game resets all continue counts, the continue result and the end note.
        Array.Clear(_continues);
        _continue = null;
        _lastCarry = null;
        _endNote = null;
        // When started from the constructor there is no title value, so the current tick count is
        // used as FrameRand.
        var frameRand = titleFrameRand ?? (uint)_tick;
        // Lives are LivesExtra + 2, so the default of 2 extra lives gives 4.
        LoadStage(stageId, setup => new GameOptions
        {
            Stage = setup, Rank = Settings.Rank, Lives = Settings.LivesExtra + 2,
            Bombs = Settings.Bombs, FrameRand = frameRand, Entrance = true, HiScore = BestScore,
        });
    }

    private void StartContinue()
    {
        var r = _continue!;
        // Continues are counted per block of five stages.
        int stage = r.StageNum - 1;
        // StageNum is 1-based: StageNum 7 gives stage 6 and slot 1. The clamp keeps any stage
        // outside 0-19 inside the array.
        _continues[Math.Clamp(stage / 5, 0, 3)]++;
        // A Jigoku result resumes on route 1; any other route resumes on route 0.
        int route = r.Route == ScoreRoute.Jigoku ? 1 : 0;
        _route = route;
        _lastCarry = null;
        // The options come from the game-over result; only HiScore is replaced, with the table's
        // current best.
        LoadStage(stage, setup => r.ContinueOptions(setup, Settings.LivesExtra, true) with { HiScore = BestScore }, route);
    }

    private void LoadStage(int stageId, Func<StageSetup, GameOptions> make, int? route = null)
    {
        _stageId = stageId;
        if (route is { } r) _route = r;
        _start = _stages.Create(stageId, _route, make);
        // Only a GameSession can be stepped and rendered here, so any other session type throws.
        _game = _start.Session as GameSession
                ?? throw new InvalidOperationException("The stage provider must return a GameSession.");
        // Each stage starts with a fresh hit-stun streak, so a shake never carries over between
        // stages.
        _missTicks = 0;
        GoTo(Screen.InGame);
        // GoTo leaves the music alone for InGame, so the stage track is started here after it.
        if (Settings.Music)
            _sound?.PlayBgm(BgmTracks.ForStage(stageId, _route, SessionFactory.SceneId(stageId, _route)));
    }

    private void TickGame(GameButtons input)
    {
        var g = _game!;
        g.Step(input);
        // The streak resets as soon as the phase leaves MissAnimation.
        _missTicks = g.Phase == SessionPhase.MissAnimation ? _missTicks + 1 : 0;
        if (g.Outcome == SessionOutcome.Cleared)
        {
            var carry = g.CarryOver;
            // Only clearing stage 4, the fifth, takes the route the player chose; later stages
            // keep that route.
            if (_stageId == 4)
                _route = carry.RouteChosen;
            if (_stageId >= LastStage)
            {
                StartEnding(_route, carry.Score);
                return;
            }
            int next = _stageId + 1;
            if (!IsPlayable(next, _route))
            {
                _endNote = "END OF THE STAGES PORTED SO FAR (THE NEXT BOSS IS NOT DONE YET)";
                FinishRun(carry.Score, _stageId + 2, _route == 1 ? ScoreRoute.Jigoku : ScoreRoute.Makai, cleared: false);
                return;
            }
            _lastCarry = carry;
            // The next stage starts from the carry-over rather than from fresh lives and bombs.
            LoadStage(next, setup => new GameOptions
            {
                Stage = setup, Rank = Settings.Rank, CarryOver = carry, Entrance = true, HiScore = BestScore,
            });
        }
        else if (g.Outcome == SessionOutcome.GameOver)
        {
            // The result is kept both for the game-over menu and for a later CONTINUE from the
            // title.
            _continue = g.GameOverResult;
            // The menu always opens on CONTINUE.
            _gameOverSel = 0;
            GoTo(Screen.GameOver);
        }
    }

    private void TickGameOver(GameButtons dirs, bool ok)
    {
        // With only two entries, Up and Down both just toggle the selection.
        if ((dirs & (GameButtons.Up | GameButtons.Down)) != 0)
            _gameOverSel ^= 1;
        if (!ok) return;
        if (_gameOverSel == 0)
        {
            StartContinue();
            return;
        }
        var r = _continue!;
        // END records the run with the result's own registration stage and route, as not cleared.
        FinishRun(r.Score, r.RegistStage, r.Route, cleared: false);
    }

    /// <summary>Enter a finished run: name entry when the score places on the board, otherwise straight to the ranking.</summary>
    private void FinishRun(uint score, int stage, ScoreRoute route, bool cleared = true)
    {
        var table = TableFor(Settings.Rank);
        _rankingTable = table;
        _entryScore = score;
        _entryStage = stage;
        _entryRoute = route;
        // The score is capped at int.MaxValue because the table stores ints. A place of 10 or more
        // means the run missed the top ten.
        _entryPlace = table.FindPlace((int)Math.Min(score, int.MaxValue));
        if (_entryPlace >= 10)
        {
            _rankingHighlight = -1;
            GoTo(Screen.Ranking);
            return;
        }
        _entry = new NameEntry(cleared);
        _charIdx = 1; // start on 'A'
        GoTo(Screen.NameEntry);
    }

    private void TickNameEntry(GameButtons dirs, bool ok, bool cancel)
    {
        var e = _entry!;
        // Up and Down wrap around the 39 letters. Adding Length - 1 instead of subtracting 1 keeps
        // the index from going negative: 0 becomes 38, the '.'.
        if ((dirs & GameButtons.Up) != 0) _charIdx = (_charIdx + 1) % NameChars.Length;
        if ((dirs & GameButtons.Down) != 0) _charIdx = (_charIdx + NameChars.Length - 1) % NameChars.Length;
        if ((dirs & GameButtons.Left) != 0) e.CursorLeft();
        if ((dirs & GameButtons.Right) != 0) e.CursorRight();
        if (ok)
        {
            char c = NameChars[_charIdx];
            // The letter is stored in its encoded cell form, not as a char.
            if (e.Put(ScoreConvert.EncodeNameChar(c)))
                e.Confirm(); // put on the ok marker ends the entry
        }
        // Cancel ends the entry at once with the name as it stands.
        if (cancel) e.Confirm();
        // A timed-out entry is inserted and saved just like a confirmed one.
        if (e.Confirmed || e.TimedOut)
        {
            var table = _rankingTable!;
            // This is the same table object that TableFor caches, so the saved board and later
            // rankings agree.
            table.Insert(_entryPlace, e.Name, (int)Math.Min(_entryScore, int.MaxValue), _entryStage, _entryRoute);
            _scores.Save(Settings.Rank, table);
            _rankingHighlight = _entryPlace;
            _entry = null;
            GoTo(Screen.Ranking);
        }
    }

    public static char DecodeNameCell(ushort code) => ScoreConvert.DecodeNameCell(code);

    private static readonly string[] RankNames = ["EASY", "NORMAL", "HARD", "LUNATIC"];

    public void Render(Framebuffer fb)
    {
        // ScrollY is reset on every frame so the shake offset shows only on frames that set it
        // again.
        fb.ScrollY = 0;
        fb.ClearTextLayer();
        switch (Screen)
        {
            case Screen.Warning:
                RenderWarning(fb);
                break;
            case Screen.Logo:
                RenderLogo(fb);
                break;
            case Screen.Title:
                _title!.Render(fb);
                break;
            case Screen.InGame:
                RenderGame(fb);
                break;
            case Screen.GameOver:
                // The game is not stepped during game over, so its last frame is drawn with the
                // message on top.
                RenderGame(fb);
                RenderGameOver(fb);
                break;
            case Screen.NameEntry:
                RenderNameEntry(fb);
                break;
            case Screen.Ranking:
                RenderRanking(fb);
                break;
            case Screen.Cutscene:
                _show!.Render(fb);
                break;
        }
        // Every screen change fades in over the picture that was just
        // rendered; the title and the cutscenes handle their own fades.
        if (Screen != Screen.Title && Screen != Screen.Cutscene)
            ApplyFadeIn(fb);
        // The shake is applied after the fade, as a scroll offset rather than a redraw.
        if (Screen == Screen.InGame && ShakeLine() is var line && line != 0)
            fb.ScrollY = line;
    }

    /// <summary>The screen-change fade: from black, one palette step per tick since the screen began, over the first FadeTicks ticks.</summary>
    private void ApplyFadeIn(Framebuffer fb)
    {
        // Example: three ticks after a change, age is 3 and the fade from black is stepped three
        // times. From age 15 on, the picture is left as rendered.
        long age = _tick - _screenStart;
        if (age >= FadeTicks) return;
        // The fade is rebuilt from black on every frame, because the screen has just been redrawn.
        _fader.FadeFrom(fb, 0, 0, 0, 0);
        for (long i = 0; i < age; i++) _fader.Step();
    }

    /// <summary>The hit-stun screen shake: during the first 32 ticks of a stun streak, every other pair of ticks starts the picture at line 392.</summary>
    private int ShakeLine()
    {
        // Example: a streak shakes on its ticks 2-3, 6-7 and so on up to 30-31, stays still on
        // 0-1, 4-5 and so on, and never shakes from tick 32 on.
        if (!_screenShake
            || _game is not { Phase: SessionPhase.MissAnimation } || _missTicks >= 32
            || _missTicks / 2 % 2 != 1) return 0;
        return 392;
    }

    /// <summary>Set a grayscale palette on entries 0-15.</summary>
    private void Grayscale(Framebuffer fb)
    {
        // Entry i gets equal red, green and blue of i, so 0 is black and 15 is the brightest.
        for (int i = 0; i < 16; i++)
            fb.SetPalette4(i, i, i, i);
    }

    /// <summary>Colors 0, 7 and 15 of the current (possibly faded) grayscale palette.</summary>
    private (byte Black, byte Dim, byte Bright) Colors(Framebuffer fb) => (
        (byte)SceneCompositor.NearestColor(fb, 0, 0, 0),
        (byte)SceneCompositor.NearestColor(fb, 7, 7, 7),
        (byte)SceneCompositor.NearestColor(fb, 15, 15, 15));

    private int Text(Framebuffer fb, string s, int x, int y, byte color)
        => TextRenderer.DrawString(fb, _font, s, x, y, color, -1);

    private void TextCentered(Framebuffer fb, string s, int y, byte color)
        => Text(fb, s, (Framebuffer.Width - TextRenderer.Measure(_font, s)) / 2, y, color);

    private void RenderWarning(Framebuffer fb)
    {
        Grayscale(fb);
        fb.Clear(0);
        TextCentered(fb, "PHOTOSENSITIVITY WARNING", 96, 15);
        string[] lines =
        [
            "This game contains flashing lights and intense visual",
            "effects that may trigger seizures in people with",
            "photosensitive epilepsy.",
            "",
            "If you feel dizzy, disoriented or unwell,",
            "stop playing and consult a doctor.",
        ];
        for (int i = 0; i < lines.Length; i++)
            TextCentered(fb, lines[i], 148 + i * 24, 12);
        // The hint appears at the same tick count that Tick starts accepting a press.
        if (_tick - _screenStart >= WarningMinTicks)
            TextCentered(fb, "PRESS Z OR SPACE TO CONTINUE", 332, 8);
    }

    private void RenderLogo(Framebuffer fb)
    {
        Grayscale(fb);
        fb.Clear(0);
        TextCentered(fb, "TH01 - UNOFFICIAL FAN PORT", 168, 15);
        TextCentered(fb, "REQUIRES YOUR OWN COPY OF THE ORIGINAL GAME", 196, 8);
    }

    private void RenderGame(Framebuffer fb) => _game?.Render(fb);

    private void RenderGameOver(Framebuffer fb)
    {
        // A null result shows a score of 0.
        var r = _continue;
        string[] lines =
        [
            "GAME OVER",
            $"SCORE {r?.Score ?? 0}",
            "",
            _gameOverSel == 0 ? "> CONTINUE" : "  CONTINUE",
            _gameOverSel == 1 ? "> END" : "  END",
        ];
        SceneCompositor.DrawMessage(fb, _font, lines);
    }

    private void RenderNameEntry(Framebuffer fb)
    {
        Grayscale(fb);
        fb.Clear(0);
        TextCentered(fb, $"RANK {RankNames[(int)Settings.Rank]}   PLACE {_entryPlace + 1}", 90, 15);
        TextCentered(fb, $"SCORE {_entryScore}", 120, 15);
        TextCentered(fb, "ENTER YOUR NAME", 160, 8);
        var e = _entry!;
        const int x0 = 224;
        // Eight name cells 24 pixels apart. The cursor cell shows the letter being chosen, not the
        // stored one, over a filled box.
        for (int i = 0; i < 8; i++)
        {
            char c = i == e.Cursor ? NameChars[_charIdx] : DecodeNameCell(e.Name[i]);
            if (i == e.Cursor)
                fb.FillRect(x0 + i * 24 - 4, 196, 20, 24, 8);
            Text(fb, c.ToString(), x0 + i * 24, 200, 15);
        }
        TextCentered(fb, "UP/DOWN: LETTER   LEFT/RIGHT: MOVE   OK: PUT   CANCEL: DONE", 260, 8);
    }

    private void RenderRanking(Framebuffer fb)
    {
        Grayscale(fb);
        fb.Clear(0);
        var table = _rankingTable ?? TableFor(Settings.Rank);
        TextCentered(fb, "HIGH SCORES - " + RankNames[(int)Settings.Rank], 40, 15);
        for (int i = 0; i < 10; i++)
        {
            var e = table.Entries[i];
            // Each stored cell is decoded back to a char for display.
            var name = new string([.. e.Name.Select(DecodeNameCell)]);
            // Stage 40 and above reads CLEAR, 1-39 reads STAGE n, and 0 or less is left blank.
            string stage = e.Stage >= 40 ? "CLEAR" : e.Stage > 0 ? $"STAGE {e.Stage}" : "";
            string route = e.Route switch
            {
                ScoreRoute.Shrine => "SHRINE",
                ScoreRoute.Makai => "MAKAI",
                ScoreRoute.Jigoku => "JIGOKU",
                _ => "",
            };
            // Fixed widths keep the columns aligned: the place takes 2 characters, the score 9 and
            // the stage is padded to 8.
            string line = $"{i + 1,2}  {name}  {e.Score,9}  {stage,-8} {route}";
            // The newly entered row is drawn in color 15 and every other row in color 9.
            Text(fb, line, 100, 90 + i * 24, (byte)(i == _rankingHighlight ? 15 : 9));
        }
        // The end note is shown until a new game clears it.
        if (_endNote is not null)
            TextCentered(fb, _endNote, 340, 8);
        TextCentered(fb, "OK: BACK TO TITLE", 364, 8);
    }
}
