/*
 * Runs one stage as a tick-by-tick state machine over a single GameWorld. The constructor resets
 * the stage and picks the first phase: the entrance line, the boss entrance, WaitForShot, or
 * straight into Playing. Step then sends each tick to the handler for the current phase. A Playing
 * tick runs the world's subsystems in a fixed order and can branch to the stage bonus, the miss
 * animation, the HarryUp banner or the boss defeat; these return to Playing or go on through route
 * select and the bonus screen to Cleared. GameOver and Cleared are final, and TraceValues and
 * StateHash expose the private phase counters together with the world state.
 */
using Th01.Core.Audio;
using Th01.Core.Graphics;
using Th01.Core.Input;
using Th01.Core.Rng;

namespace Th01.Core.Game;

/// <summary>The session state machine for one stage (WaitForShot → Playing → HarryUp → ... → GameOver).
/// Step(input) advances one tick; rendering is separate.</summary>
public sealed class GameSession : Th01.Core.Sim.IGameSession, Th01.Core.Diagnostics.ITraceSource
{
    readonly GameWorld _w;
    public const long ScorePerExtend = 400000;  // extend thresholds are score >= n * 400000
    const int MissShakeIterations = 16;
    const int MissShakeTicksPerIteration = 2;
    const int MissMoveoutFrames = 10;
    const int MissMoveinFrames = 20;
    const int MissFrames = 30;
    const int MissMoveoutDistanceX = 160;
    const int MissMoveoutPerFrameX = 16;
    const int BombsExtraPerLifeLost = 1;
    /// <summary>
    /// Derived tick counts: 16 × 2 = 32 shake ticks, 30 + 20 = 50 effect ticks, and 82 in total.
    /// </summary>
    public const int MissShakeTicks = MissShakeIterations * MissShakeTicksPerIteration;
    public const int MissEffectTicks = MissFrames + MissMoveinFrames;
    public const int MissTotalTicks = MissShakeTicks + MissEffectTicks;
    /// <summary>
    /// Written to BombFrame whenever the bonus screen or a miss begins.
    /// </summary>
    private const uint BombFrameAfterLoop = 200;
    public const int HarryUpBannerTicks = 54;
    public const int EntranceTicks = 70;
    public const int EntranceTitleTicks = 48;
    public const int BossDefeatFadeTicks = 240;
    public const int RouteMenuDrawTicks = 23;
    public const int RouteSelectDelayTicks = 5 * 10;
    /// <summary>
    /// When true, StepRouteSelect ORs each tick's buttons into the latch, so a tap between two
    /// polls is still seen at the next poll.
    /// </summary>
    public static readonly bool RouteTapLatch = true;
    public const int RoutePollTicks = 5;
    int _defeatWait;
    int _routeDelay;
    int _routeTick;
    int _routePoll;
    GameButtons _routeLatch;
    bool _routePrevUp, _routePrevDown, _routePrevOk;
    int _entranceWait;
    int _entranceTotal;
    bool _entranceTitle;
    SessionPhase _entranceNext;
    bool _bonusPrevShot, _bonusPrevOk;
    public const int BonusBoxTicks = 3 * 8;
    int _bonusTick;
    int _harryUpWait;
    int _bonusSteps;
    int _totleStepsDone;
    int _missStage;
    int _missTick;
    int _missFrame;
    int _missWait;
    int _effectLeft;
    int _moveoutTargetRight;
    int _moveoutTargetLeft;
    public SessionPhase Phase { get; private set; }
    public long Tick { get; private set; }
    public int DefeatTotal { get; private set; }
    public int DefeatStartY { get; private set; }
    /// <summary>
    /// Counts up while _defeatWait counts down; the clamp keeps it at DefeatTotal once the wait has
    /// run past zero. For example, a total of 240 with 100 ticks left gives 140.
    /// </summary>
    public int DefeatElapsed => DefeatTotal - Math.Max(_defeatWait, 0);
    public bool RouteMenuActive => Phase == SessionPhase.RouteSelect;
    public int RouteMenuDelayLeft => _routeDelay;
    internal UiTexts Texts { get; }
    internal int RouteElapsed => _routeTick;
    internal int EntranceElapsed => _entranceTotal - Math.Max(_entranceWait, 0);
    internal bool EntranceHasTitle => _entranceTitle;
    internal int HarryUpElapsed => HarryUpBannerTicks - Math.Max(_harryUpWait, 0);
    public StageBonus? Bonus { get; private set; }
    public GameOverResult? GameOverResult { get; private set; }
    internal int BonusElapsed => _bonusTick;
    public int BonusElapsedForTests => _bonusTick;
    internal int MissStage => _missStage;
    internal int MissFrame => _missFrame;
    internal int EffectLeft => _effectLeft;
    /// <summary>
    /// Missing sound, texts and visuals fall back to defaults. BeginStage leaves the phase at
    /// WaitForShot, and the rest of the constructor may replace that with Playing, Entrance or
    /// BossEntrance.
    /// </summary>
    public GameSession(GameOptions options, ISoundSink? sound = null, IGameArt? art = null, IFontSource? font = null, UiTexts? texts = null, VisualOptions? visuals = null)
    {
        Visuals = visuals ?? new VisualOptions();
        Texts = texts ?? UiTexts.Default;
        _renderer = new GameRenderer(this, art, font);
        _w = new GameWorld(options, sound ?? NullSoundSink.Instance);
        // Player.Left is kept only when carrying over into a non-boss stage whose StageId is not a
        // multiple of 5. For example, StageId 7 with a carry-over keeps it, while StageId 5 resets
        // it.
        bool resetPlayerLeft = options.CarryOver is null || options.Stage is null || options.Stage.StageId % 5 == 0 || options.Stage.IsBoss;
        BeginStage(resetPlayerLeft);
        // A boss without an entrance starts play at once, even if options.Entrance is set.
        if (_w.Boss is { HasEntrance: false })
        {
            StartPlaying();
            return;
        }
        bool hasEntranceLine = options.Entrance
            && _w.Boss is not (Konngara or Sariel);
        if (hasEntranceLine)
        {
            int stageOfFive = _w.StageId % 5;
            // The title part is shown when StageId % 5 is 0 or 4, for example on StageId 4 and 9.
            _entranceTitle = stageOfFive is 0 or 4;
            _entranceTotal = _entranceWait = EntranceOverlay.TotalTicks(_entranceTitle);
            _entranceNext = _w.Boss is not null ? SessionPhase.BossEntrance : SessionPhase.WaitForShot;
            Phase = SessionPhase.Entrance;
            return;
        }
        // Otherwise the phase stays WaitForShot as set by BeginStage.
        if (_w.Boss is not null)
            Phase = SessionPhase.BossEntrance; // boss-only sessions without the stage entrance line
    }
    public VisualOptions Visuals { get; }
    readonly GameRenderer _renderer;
    public GameWorld World => _w;
    /// <summary>
    /// Clears the per-stage state and sets the stage timer only when the world has a stage. It then
    /// starts the first life through BeginLife and waits for the first shot.
    /// </summary>
    void BeginStage(bool resetPlayerLeft)
    {
        GameWorld w = _w;
        w.Shots.Reset();
        w.PlayerInvincible = false;
        w.PlayerInvincibilityTime = 0;
        w.CardComboMax = 0;
        w.BombFrame = 0;
        w.Orb.StageStart();
        if (resetPlayerLeft) w.Player.Left = Playfield.PlayerLeftStart;
        w.PlayerDeflecting = false;
        w.Bomb.Damaging = false;
        w.CardComboCur = 0;
        w.Items.Reset();
        if (w.HasStage)
            w.Timer.InitFor(w.StageId, w.Route);
        BeginLife();
        Phase = SessionPhase.WaitForShot;
    }
    /// <summary>
    /// Puts the player back at its default state and refreshes obstacles with the start flag. It
    /// runs one boss update if the boss is past phase 0 and RunsAtLifeStart. Invincibility is
    /// turned back on only if PlayerInvincibilityTime was already above 1, which FinishMiss
    /// arranges before calling this.
    /// </summary>
    void BeginLife()
    {
        GameWorld w = _w;
        w.Player.Reset();
        w.Player.PutDefault();
        w.Stage?.ObstaclesUpdate(true);
        if (w.Boss is { Phase: not 0 } b && b.RunsAtLifeStart)
            w.Boss.Update();
        w.Input.Reset();
        w.BombDoubletapFrame = 60;
        if (w.PlayerInvincibilityTime > 1)
            w.PlayerInvincible = true;
    }
    void StartPlaying()
    {
        // the shot press that starts the stage is consumed
        _w.Input.Shot = false;
        // Play is reseeded from the current FrameRand on every start of play, both at stage start
        // and after each miss.
        _w.Rng = new IRand(_w.FrameRand);
        // BeginLife sets 60 for the waiting period, and play starts with 20.
        _w.BombDoubletapFrame = 20;
        Phase = SessionPhase.Playing;
    }
    /// <summary>
    /// Final phases return before Tick increments, so Tick counts only non-final steps. While
    /// paused, Tick still advances but nothing else does.
    /// </summary>
    public void Step(GameButtons input)
    {
        GameWorld w = _w;
        if (Phase is SessionPhase.GameOver or SessionPhase.Cleared) return;
        Tick++;
        switch (Phase)
        {
            case SessionPhase.BossEntrance:
                if (w.Boss!.EntranceFrame()) StartPlaying();            // entrance script end → play start
                break;
            // post-boss-defeat wait
            case SessionPhase.BossDefeat:
                // The defeat bonus is added once, on the tick when the wait is still 1 before its
                // decrement. With DefeatTicks of 3, it is added on the third tick, and the phase
                // changes on that same tick.
                if (_defeatWait == 1)
                {
                    w.Score += w.Boss!.DefeatBonus;
                    if (w.Boss!.ClearsGame) w.GameCleared = true;
                }
                // A boss without route select goes straight to the bonus screen. Otherwise
                // RouteSelect opens with a 73-tick input delay and all of its latches and edge
                // flags cleared.
                if (--_defeatWait <= 0 && !w.Boss!.HasRouteSelect)
                {
                    w.StageCleared = true;
                    BeginBonus();
                }
                else if (_defeatWait <= 0)
                {
                    Phase = SessionPhase.RouteSelect;
                    _routeDelay = 73;
                    _routePoll = _routeTick = 0;
                    _routeLatch = GameButtons.None; _routePrevUp = _routePrevDown = _routePrevOk = false;
                }
                break;
            case SessionPhase.RouteSelect:
                StepRouteSelect(input);
                break;
            case SessionPhase.Entrance:
                if (_entranceTitle)
                {
                    // EntranceElapsed is read before the decrement, so the first tick sees 0.
                    // Sound 14 then plays at 0, 8, …, 40: six times within the 48 title ticks.
                    int e = EntranceElapsed;
                    if (e < EntranceTitleTicks && e % 8 == 0) w.Sound.PlaySe(14);
                }
                if (--_entranceWait <= 0) Phase = _entranceNext;
                break;
            case SessionPhase.StageBonus:
                StepBonus(input);
                break;
            case SessionPhase.HarryUp:
                // SPECIAL TIME banner → play resumes
                if (--_harryUpWait <= 0) Phase = SessionPhase.Playing;
                break;
            case SessionPhase.MissAnimation:
                StepMiss();
                break;
            case SessionPhase.WaitForShot:
                // Input.Shot here is the value from the previous tick's Sense. Until a shot is
                // seen, the player can move and BombFrame counts, but FrameRand does not. On the
                // tick a shot is seen, StartPlaying consumes it and a full Playing step runs at
                // once.
                if (!w.Input.Shot) { w.Input.Sense(input, ref w.BombDoubletapFrame); w.Player.Update(); w.BombFrame++; break; }
                StartPlaying();
                if (w.Input.Paused) { w.Input.SensePauseOnly(input); break; }
                StepPlaying(input);
                break;
            case SessionPhase.Playing:
                if (w.Input.Paused) { w.Input.SensePauseOnly(input); break; }
                StepPlaying(input);
                break;
        }
    }
    /// <summary>
    /// Does one frame of play, with subsystem updates in a fixed order that the state hash depends
    /// on. After the updates it checks stage clear, then a hit, then HarryUp, and takes the first
    /// that applies; a clear wins over a hit on the same frame.
    /// </summary>
    void StepPlaying(GameButtons input)
    {
        GameWorld w = _w;
        // During a blocking boss transition only the boss updates. FrameRand, input, invincibility
        // and timers all stay frozen.
        if (w.Boss is { BlockingTransition: true } transition)
        {
            transition.Update();
            return;
        }
        w.FrameRand++;
        // With 4 lives and 3 bombs the interval is 1800 − 800 − 150 = 850, so pellet speed rises
        // by 1 on every 850th FrameRand value.
        int speedInterval = 1800 - w.RemLives * 200 - w.RemBombs * 50;
        if (w.FrameRand % (uint)speedInterval == 0)
            w.Pellets.SpeedRaise(1);
        w.Input.Sense(input, ref w.BombDoubletapFrame);
        if (w.PlayerInvincibilityTime > 1)
        {
            w.PlayerInvincibilityTime--;
            w.PlayerInvincible = true;
        }
        else if (w.PlayerInvincibilityTime == 1)
        {
            w.PlayerInvincible = false;
            w.PlayerInvincibilityTime = 0;
        }
        w.Player.Update();
        w.Items.Update();
        w.Orb.ForceFrame++;
        w.BombFrame++;
        w.BombDoubletapFrame++;
        // The timer is ticked only when FrameRand is a multiple of 4; the && short-circuit skips
        // TickDown on other frames. The HarryUp result is used only at the end of the frame.
        bool harryUp = w.HasStage && (w.FrameRand & 0x03) == 0 && w.Timer.TickDown(w);
        w.Sparkles.Update(w.PlayerInvincible);
        if (w.Boss is { } playingBoss)
        {
            // A defeat is caught before this frame's boss update, and the rest of the frame is
            // skipped.
            if (playingBoss.Defeated)
            {
                BeginBossDefeat();
                return;
            }
            playingBoss.Update();
        }
        w.Lasers.UpdateAll();
        w.Orb.Move();
        w.Pellets.Update();
        w.Stage?.CardsHitTest();
        w.Stage?.ObstaclesUpdate(false);
        // The orb cannot hit the player while it is in a portal.
        if (!w.Orb.InPortal)
            w.Player.OrbPlayerHitTest(0);
        w.Stage?.CardsUpdate();
        w.Orb.EndOfFrame();
        ScoreExtendUpdate();
        // Pellet-destruction points are added after this frame's extend check, so they count
        // toward an extend on a later check.
        if (w.Pellets.DestroyScoreDelta != 0) { w.Score += (uint)w.Pellets.DestroyScoreDelta; w.Pellets.DestroyScoreDelta = 0; }
        if (w.StageCleared) { BeginBonus(); return; }
        if (w.PlayerIsHit) { BeginMiss(); return; }
        if (harryUp)
        {
            Phase = SessionPhase.HarryUp; _harryUpWait = HarryUpBannerTicks;
        }
    }
    /// <summary>
    /// Non-null only once Cleared. PelletSpeed is clamped at 0, and BonusPerStage is cloned so the
    /// next session gets its own array.
    /// </summary>
    public SessionCarryOver? CarryOver =>
        Phase != SessionPhase.Cleared ? null : new SessionCarryOver
        {
            Score = _w.Score, RemLives = _w.RemLives, RemBombs = _w.RemBombs,
            PointValue = _w.PointValue,
            PelletSpeed = Math.Max(0, _w.PelletSpeed), ExtendNext = _w.ExtendNext,
            CardFlipCycle = _w.CardFlipCycle,
            OrbVelocityYBits = _w.Orb.Y.VelocityYBits,
            FrameRand = _w.FrameRand, PlayerLeft = _w.Player.Left,
            RouteChosen = _w.RouteChosen,
            BonusPerStage = (uint[])_w.BonusPerStage.Clone()
        };
    public Th01.Core.Sim.SessionOutcome Outcome => Phase switch
    {
        SessionPhase.GameOver => Th01.Core.Sim.SessionOutcome.GameOver,
        SessionPhase.Cleared => Th01.Core.Sim.SessionOutcome.Cleared,
        _ => Th01.Core.Sim.SessionOutcome.Running,
    };
    /// <summary>
    /// Clears every pellet except clouds and starts the defeat wait. The defeat animation starts at
    /// the boss centre or 16 pixels below the orb's top, depending on the boss.
    /// </summary>
    void BeginBossDefeat()
    {
        GameWorld w = _w;
        w.Pellets.ResetNonClouds();
        _defeatWait = DefeatTotal = w.Boss!.DefeatTicks();
        DefeatStartY = w.Boss.DefeatFromBossCenter ? w.Boss.CenterY : w.Orb.Top + 16;
        Phase = SessionPhase.BossDefeat;
    }
    /// <summary>
    /// _routeTick counts every tick, including the 73-tick delay during which input is ignored.
    /// After the delay the latched buttons are polled once every 5 ticks, and only a button that
    /// was not down at the previous poll counts.
    /// </summary>
    void StepRouteSelect(GameButtons input)
    {
        _routeTick++;
        if (_routeDelay > 0) { _routeDelay--; return; }
        if (RouteTapLatch) _routeLatch |= input; else _routeLatch = input;
        if (_routePoll > 0) { _routePoll--; return; }
        // Set to 4 rather than 5: the next four ticks only count down, and the fifth polls again.
        _routePoll = 4;
        input = _routeLatch;
        _routeLatch = GameButtons.None;
        bool up = (input & GameButtons.Up) != 0;
        bool down = (input & GameButtons.Down) != 0;
        bool ok = (input & (GameButtons.Shot | GameButtons.Ok)) != 0;
        // A new press of Up or Down, or of both in the same poll, flips RouteChosen between 0 and
        // 1 once.
        if (up && !_routePrevUp || down && !_routePrevDown)
            _w.RouteChosen = _w.RouteChosen == 0 ? 1 : 0;
        // Confirming needs a fresh press of Shot or Ok; it plays sound 4 and goes to the bonus
        // screen.
        bool commit = ok && !_routePrevOk;
        _routePrevUp = up;
        _routePrevDown = down;
        _routePrevOk = ok;
        if (!commit)
            return;
        _w.Sound.PlaySe(4);
        _w.StageCleared = true;
        BeginBonus();
    }
    /// <summary>
    /// Computes the bonus with a 1-based stage number (StageId + 1) and adds it to the score, then
    /// checks for an extend. The Totle variant is used whenever a boss is present. Only non-boss
    /// stages record their total, in slot StageId % 5; for example StageId 7 uses slot 2.
    /// </summary>
    void BeginBonus()
    {
        GameWorld w = _w;
        w.BombFrame = BombFrameAfterLoop;
        bool totleStage = w.Boss is not null;
        StageBonus bonus = totleStage
            ? StageBonus.ComputeTotle(w.StageId + 1, w.Timer.Value, w.CardComboMax, w.RemLives, w.RemBombs)
            : StageBonus.Compute(w.StageId + 1, w.Timer.Value, w.CardComboMax, w.RemLives, w.RemBombs);
        Bonus = bonus;
        w.Score += bonus.Total;
        if (!totleStage) w.BonusPerStage[w.StageId % 5] = bonus.Total;
        ScoreExtendUpdate();
        _bonusPrevShot = _bonusPrevOk = false;
        _bonusSteps = totleStage ? bonus.TotleSoundSteps() : 0;
        _totleSlots = totleStage ? TotleTimeline.Slots(bonus, out _) : [];
        _totleStepsDone = 0;
        // The tick from which input can close the screen: the Totle timeline value, or
        // BonusBoxTicks (3 × 8 = 24) for a normal stage.
        _totleInputAt = totleStage ? TotleTimeline.InputAt(bonus) : BonusBoxTicks;
        _bonusTick = 0;
        Phase = SessionPhase.StageBonus;
    }
    TotleTimeline.DigitSlot[] _totleSlots = [];
    int _totleInputAt = BonusBoxTicks;
    /// <summary>
    /// _bonusTick counts up to the release tick and then stops. `shown` is its value before this
    /// tick's increment, so sounds and input both follow the previous count.
    /// </summary>
    void StepBonus(GameButtons input)
    {
        bool totle = _w.Boss is not null;
        int releaseAt = _totleInputAt;
        int shown = _bonusTick;
        if (_bonusTick < releaseAt) _bonusTick++;
        // one sound per batch of revealed total digits
        if (totle && shown >= TotleTimeline.TimeAt && _bonusSteps > 0)
        {
            // The time since the Totle digits began is scaled by 1000 for StepsDone. Only one
            // sound 2 plays per tick, however many steps finished on that tick.
            int done = TotleTimeline.StepsDone(_totleSlots, (shown + 1 - TotleTimeline.TimeAt) * 1000);
            if (done > _totleStepsDone)
            {
                _bonusSteps -= done - _totleStepsDone;
                _totleStepsDone = done;
                _w.Sound.PlaySe(2);
            }
        }
        if (shown < releaseAt) return;
        bool shot = (input & GameButtons.Shot) != 0;
        bool ok = (input & GameButtons.Ok) != 0;
        // Input closes the screen on a button's release, not on its press. A button held through
        // the unlock must be let go first, because the previous-state flags were cleared in
        // BeginBonus.
        bool advance = _bonusPrevShot && !shot || _bonusPrevOk && !ok;
        _bonusPrevShot = shot;
        _bonusPrevOk = ok;
        if (advance)
            Phase = SessionPhase.Cleared;
    }
    /// <summary>
    /// Grants at most one extend per call. ExtendNext still advances at the life cap, so the
    /// threshold moves on either way. With ExtendNext 2 and a score of 850000 (at least 800000), a
    /// life is added and the next threshold becomes 1,200,000.
    /// </summary>
    void ScoreExtendUpdate()
    {
        GameWorld w = _w;
        // the threshold multiply is widened to 64 bits before comparing against the score
        if (w.Score >= w.ExtendNext * ScorePerExtend)
        {
            if (w.RemLives < Playfield.LivesMax)
            {
                w.RemLives++;
                w.Sound.PlaySe(15);
                // Each granted extend also raises pellet speed by 40.
                w.Pellets.SpeedRaise(40);
            }
            w.ExtendNext++;
        }
    }
    /// <summary>
    /// A hit with no remaining lives ends the game. The score route is Shrine for the first five
    /// stages (StageId below 5), then Makai for route 0 and Jigoku otherwise. Any other hit costs a
    /// life and starts the miss animation at its first stage.
    /// </summary>
    void BeginMiss()
    {
        GameWorld w = _w;
        w.BombFrame = BombFrameAfterLoop;
        if (w.RemLives <= 0)
        {
            Phase = SessionPhase.GameOver;
            GameOverResult = new(w.Score, w.StageId + 1, w.StageId < 5 ? ScoreRoute.Shrine : w.Route == 0 ? ScoreRoute.Makai : ScoreRoute.Jigoku, w.Rank, w.PelletSpeed, w.FrameRand);
            return;
        }
        w.Sound.PlaySe(5);
        w.RemLives--;
        w.Player.PutMiss();
        Phase = SessionPhase.MissAnimation;
        _missStage = 0;
        _missTick = 0;
    }
    /// <summary>
    /// Stage 0 shakes for 32 calls; on the 32nd it clears shots, decays pellets and sets clamped
    /// move-out targets 160 pixels either side. Stage 1 then plays 30 frames. Frames 0–9 move the
    /// player right and the effect left by 16 each. Frames 10–29 step each of them by one twentieth
    /// of the gap between the start position and its target, using integer division.
    /// </summary>
    void StepMiss()
    {
        GameWorld w = _w;
        if (_missStage == 0)
        {
            if (++_missTick < MissShakeTicks) return;
            w.Shots.Reset();
            w.Pellets.Decay();
            w.Player.Reset();
            _moveoutTargetRight = Math.Min(w.Player.Left + MissMoveoutDistanceX, Playfield.PlayerLeftMax);
            _moveoutTargetLeft = Math.Max(w.Player.Left - MissMoveoutDistanceX, Playfield.PlayerLeftMin);
            _effectLeft = w.Player.Left;
            _missStage = 1;
            _missFrame = 0;
            _missWait = 0;
            return;
        }
        if (_missWait == 0)
        {
            int frame = _missFrame;
            w.Player.Left += frame < MissMoveoutFrames ? MissMoveoutPerFrameX : (Playfield.PlayerLeftStart - _moveoutTargetRight) / MissMoveinFrames;
            _effectLeft += frame < MissMoveoutFrames ? -MissMoveoutPerFrameX : (Playfield.PlayerLeftStart - _moveoutTargetLeft) / MissMoveinFrames;
            if (w.Player.Left >= Playfield.PlayerLeftMax) w.Player.Left = Playfield.PlayerLeftMax;
            if (_effectLeft < 0) _effectLeft = 0;
            // Frames 0–5 last 1 tick each. Later frames last (30 − frame) / 10 + 1 ticks: 3 ticks
            // at frame 6, 2 at frame 20 and 1 at frame 29.
            _missWait = frame < 6 ? 1 : (MissFrames - frame) / MissMoveoutFrames + 1;
            _missFrame++;
        }
        _missWait--;
        // Finishes after frame 29 has been drawn and its wait has run out.
        if (_missFrame == MissFrames && _missWait == 0)
            FinishMiss();
    }
    /// <summary>
    /// Gives one bomb up to the cap, extends the timer, lowers pellet speed and sets miss
    /// invincibility. It then restarts the life and play in the same tick; StartPlaying reseeds
    /// from FrameRand.
    /// </summary>
    void FinishMiss()
    {
        GameWorld w = _w;
        w.RemBombs += BombsExtraPerLifeLost;
        if (w.RemBombs > Playfield.BombsMax) w.RemBombs = Playfield.BombsMax;
        w.Timer.Extend();
        w.Pellets.SpeedLower(0, -2);
        w.PlayerIsHit = false;
        w.PlayerInvincibilityTime = Playfield.PlayerMissInvincibilityFrames;
        BeginLife();
        StartPlaying();
    }
    public void Render(Th01.Core.Graphics.Framebuffer target) => _renderer.Render(target);
    public System.Collections.Generic.IReadOnlyDictionary<string, long> TraceValues()
    {
        GameWorld w = _w;
        // Also counts the WaitForShot tick where a shot is pending, since the next Step runs a
        // Playing frame. In that case frame_rand is reported one higher.
        bool playing = Phase == SessionPhase.Playing || (Phase == SessionPhase.WaitForShot && w.Input.Shot);
        // The `is` pattern binds before &&, so this holds only in the three waiting phases, and
        // only while the seed is still SeedAfterInit or a shot is pending. While it holds,
        // rng_seed shows FrameRand.
        bool idle = Phase is SessionPhase.WaitForShot or SessionPhase.Entrance or SessionPhase.BossEntrance && (w.Rng.Seed == w.SeedAfterInit || Phase == SessionPhase.WaitForShot && w.Input.Shot);
        var obs = new System.Collections.Generic.Dictionary<string, long>
        {
            ["player_x"] = w.Player.Left, ["player_y"] = Player.Top, ["orb_x"] = w.Orb.Left, ["orb_y"] = w.Orb.Top,
            ["orb_vx"] = OrbVxPixels(w.Orb.VelocityX), ["orb_vy"] = w.Orb.Y.VelocityYQ8, ["score"] = w.Score,
            ["rng_seed"] = idle ? w.FrameRand : w.Rng.Seed,
            ["orb_force"] = w.Orb.Y.ForceQ8, ["orb_vy_bits"] = w.Orb.Y.VelocityYBits, ["orb_force_bits"] = w.Orb.Y.ForceBits, ["orb_force_frame"] = w.Orb.ForceFrame,
            ["rem_lives"] = w.RemLives, ["rem_bombs"] = w.RemBombs, ["frame_rand"] = w.FrameRand + (playing ? 1 : 0),
            ["player_invincible"] = w.PlayerInvincible ? 1 : 0, ["invincibility_time"] = w.PlayerInvincibilityTime, ["bomb_frame"] = w.BombFrame,
            ["cardcombo_cur"] = w.CardComboCur, ["cardcombo_max"] = w.CardComboMax,
        };
        if (w.Boss is { } b)
        {
            obs["boss_hp"] = b.Hp; obs["boss_phase"] = b.Phase; obs["boss_phase_frame"] = b.PhaseFrame;
            obs["boss_x"] = b.Left; obs["boss_y"] = b.Top;
            obs["boss_invincibility_frame"] = b.InvincibilityFrame; obs["boss_pattern"] = b.PatternCur;
        }
        return obs;
    }
    /// <summary>
    /// Turns the orb's horizontal velocity into a signed pixel step; any other value gives 0.
    /// </summary>
    static long OrbVxPixels(OrbVelocityX v) => v switch
    {
        OrbVelocityX.Left4 => -4,
        OrbVelocityX.Right4 => 4,
        OrbVelocityX.Left8 => -8,
        OrbVelocityX.Right8 => 8,
        _ => 0,
    };
    /// <summary>
    /// Folds the state into one hash in a fixed order, so any change in order changes every value.
    /// _bonusTick is added only during StageBonus. The game-over score and the bonus fields are
    /// added only once set; Bonus is never cleared after BeginBonus.
    /// </summary>
    public ulong StateHash()
    {
        var h = new StateHasher();
        GameWorld w = _w;
        h.Add((int)Phase);
        h.Add(Tick);
        // Miss-animation continuation state.
        h.Add(_missStage);
        h.Add(_missTick);
        h.Add(_missFrame);
        h.Add(_missWait);
        h.Add(_effectLeft);
        h.Add(_moveoutTargetRight);
        h.Add(_moveoutTargetLeft);
        // Canonical game-world state.
        h.Add(w.Rng.Seed);
        h.Add(w.FrameRand);
        h.Add((int)w.Rank);
        h.Add(w.RemLives);
        h.Add(w.RemBombs);
        h.Add(w.Score);
        h.Add(w.ExtendNext);
        h.Add(w.PlayerIsHit);
        h.Add(w.PlayerInvincible);
        h.Add(w.PlayerInvincibilityTime);
        h.Add(w.PlayerDeflecting);
        h.Add(w.PlayerSliding);
        h.Add(w.CardComboCur);
        h.Add(w.CardComboMax);
        h.Add(w.BombFrame);
        h.Add(w.BombDoubletapFrame);
        h.Add(w.PelletSpeed);
        if (Phase == SessionPhase.StageBonus)
            h.Add(_bonusTick);
        h.Add(_harryUpWait);
        h.Add(_defeatWait);
        h.Add(_routeDelay);
        h.Add(_routePrevUp);
        h.Add(_routePrevDown);
        h.Add(_routePrevOk);
        h.Add(w.RouteChosen);
        w.Boss?.Hash(ref h);
        if (GameOverResult is not null) h.Add(GameOverResult.Score);
        h.Add(_entranceWait);
        h.Add(_bonusPrevShot);
        h.Add(_bonusPrevOk);
        h.Add(_bonusSteps);
        h.Add(_routeTick);
        h.Add(_routePoll);
        h.Add((ushort)_routeLatch);
        h.Add(_totleStepsDone);
        if (Bonus is { } pendingBonus)
        {
            h.Add(pendingBonus.Time);
            h.Add(pendingBonus.CardCombo);
            h.Add(pendingBonus.Resources);
            h.Add(pendingBonus.StageNumber);
            h.Add(pendingBonus.Total);
        }
        foreach (var v in w.BonusPerStage) h.Add(v);
        h.Add(w.StageCleared);
        h.Add(w.GameCleared);
        h.Add(w.CardFlipCycle);
        h.Add(w.PointValue);
        w.Items.Hash(ref h);
        w.Sparkles.Hash(ref h);
        w.Particles.Hash(ref h);
        w.Missiles.Hash(ref h);
        w.Lasers.Hash(ref h);
        w.Pellets.Hash(ref h);
        w.Timer.Hash(ref h);
        w.Stage?.Hash(ref h);
        w.Input.Hash(ref h);
        w.Player.Hash(ref h);
        w.Orb.Hash(ref h);
        w.Shots.Hash(ref h);
        w.Bomb.Hash(ref h);
        return h.Value;
    }
}
