/*
 * Runs the Sariel boss fight as a per-frame state machine keyed on Phase and PhaseFrame. Update
 * sends phases 1, 3, 5 and 7 to pattern groups, phases 2, 4, 6 and 8 to background transitions,
 * phase 99 to the form-1 defeat sequence and phase 100 to form 2. Each pattern method reads
 * PhaseFrame, spawns pellets, lasers, birds or other objects through World, and reports that it
 * has finished by setting PhaseFrame back to 0; the caller then advances the pattern with
 * PatternNext. Every random roll goes through World.Rng, which is reseeded from FrameRand at the
 * start and again at the form-1 defeat. Hash folds the fight's state, field by field, into a state
 * hash. Birds, spawners and the snowflake are stored in sixteenths of a pixel, while leaves and
 * horizontal particles are stored in tenths.
 */
namespace Th01.Core.Game;

using System;
using System.Collections.Generic;

/// <summary>
/// Sariel fight (stage 4 boss): deterministic pattern/phase machine for both forms, the
/// background transition phases between the form-1 pattern groups, the form-1 defeat handling
/// and the form-2 fight.
/// </summary>
public sealed class Sariel : Boss
{
    public override IReadOnlyList<int> FlashColors { get; } = [3, 4, 5];

    /// <summary>
    /// The shield cel, drawn at the boss box top-left.
    /// </summary>
    public const int ShieldLeft = 304;
    public const int ShieldTop = 144;

    public const int DressLeft = 280;
    public const int DressTop = 192;

    public const int WandLeft = 296;
    public const int WandTop = 48;

    /// <summary>
    /// ShieldCenterY is the Y origin of the last two aimed lasers, and SealCenter is the origin of
    /// the form-2 sprays and of the rain burst.
    /// </summary>
    public const int ShieldCenterX = 320;
    public const int ShieldCenterY = 164;
    public const int SealCenterX = 320;
    public const int SealCenterY = 185;
    public const int SealRadius = 140;

    /// <summary>
    /// Aimed snowflakes are measured from this point. The 5440/1024 start values used for the
    /// snowflake and the egg spawner are this point times 16.
    /// </summary>
    public const int WandEmitLeft = 340;
    public const int WandEmitTop = 64;

    public const int FaceLeft = 314;
    public const int FaceTop = 104;

    public const int FaceW = 64;
    public const int FaceH = 64;
    public const int FaceCenterY = 120;

    /// <summary>
    /// These are the centres of the two side orbs that TwoRingsFromA2Orbs fires from.
    /// </summary>
    public const int A2OrbsLeftCenterX = 64;
    public const int A2OrbsRightCenterX = 568;
    public const int A2OrbsCenterY = 160;
    /// <summary>
    /// The score passed to HitCommon for each counted orb hit.
    /// </summary>
    public const int HitScore = 10000;
    public const int Id = 19;

    /// <summary>
    /// Starting HP for each form. HpFirstWhite and HpFirstRedWhite return the pair for whichever
    /// form is running.
    /// </summary>
    public const int HpForm1 = 18;
    public const int HpForm1FirstWhite = 8;
    public const int HpForm1FirstRedWhite = 2;
    public const int HpForm2 = 6;
    public const int HpForm2FirstWhite = 10;
    public const int HpForm2FirstRedWhite = 3;
    /// <summary>
    /// IsForm2 depends on 100 and 101 being the only phases at or above PhaseForm2. Defeated is
    /// true only at 101.
    /// </summary>
    public const int PhaseForm1Defeated = 99;
    public const int PhaseForm2 = 100;
    public const int PhaseForm2Defeated = 101;

    /// <summary>
    /// One of the three parts that are added up into EntranceTotal.
    /// </summary>
    public const int ScrollTicks = 400;

    /// <summary>
    /// A transition lasts TransitionFrames cels of TransitionTicksPerFrame ticks each, plus
    /// TransitionLead extra ticks.
    /// </summary>
    public const int TransitionFrames = 130;

    public const int TransitionTicksPerFrame = 3;
    public const int TransitionLead = 6;
    public const int TransitionTicks = TransitionFrames * TransitionTicksPerFrame + TransitionLead; // 375

    /// <summary>
    /// The lead shifts the frame forward and the clamp keeps it a valid cel. Tick 0 gives (0+6)/3 =
    /// 2, tick -6 gives 0, and tick 384 gives 130, which is clamped to 129.
    /// </summary>
    public static int TransitionFrameAt(int tickAfterScroll) =>
        Math.Clamp((tickAfterScroll + TransitionLead) / TransitionTicksPerFrame, 0, TransitionFrames - 1);

    /// <summary>
    /// Computed once, when the type is initialised.
    /// </summary>
    public static readonly int RingsFrames = ComputeRingsFrames();
    /// <summary>
    /// Counts EntranceFrame calls and is never reset here.
    /// </summary>
    private int _entranceFrame;

    /// <summary>
    /// Tries frame counts in steps of four until none of the ring points built for that count lands
    /// inside the screen-size limits, and returns that count.
    /// </summary>
    private static int ComputeRingsFrames()
    {
        var frames = 4;
        while (true)
        {
            // The ring radius step grows by 16 every four frames: 4 frames give r = 32, and 8
            // frames give r = 48.
            var r = 16 + 16 * (frames / 4);
            var covered = false;
            for (var i = 32; i < 160 && !covered; i++)
            {
                // i/32 picks ring 1 to 4 and i%32 picks one of 32 spokes that are 8 angle units
                // apart, which covers 256 units in all.
                var radius = r * (i / 32);
                var angle = (i % 32) * 8;
                // & ~7 rounds the value down to a multiple of 8.
                var polarY = AngleMath.PolarY(ShieldLeft, radius, angle) & ~7;
                var polarX = AngleMath.PolarX(SealOriginDistanceX1, radius, angle);
                // covered becomes true as soon as one point's 32×32 box fits inside the limits,
                // and that ends the inner loop early.
                covered = polarY >= 0 && polarX >= 0 && polarY + 32 <= ScreenW && polarX + 32 <= ScreenH;
            }
            // The first frame count with no point inside the limits is the result; the loop has no
            // other exit.
            if (!covered)
                return frames;
            frames += 4;
        }
    }

    /// <summary>
    /// Two ring frames per tick, rounded up: 7 frames give 4 ticks.
    /// </summary>
    public static readonly int RingsTicks = (RingsFrames + 1) / 2;
    /// <summary>
    /// EntranceFrame reports the entrance finished once its counter reaches this sum.
    /// </summary>
    public static readonly int EntranceTotal = TransitionTicks + ScrollTicks + RingsTicks;

    /// <summary>
    /// In form 1 this counts the patterns finished in the current group. Form2 reuses it as the
    /// colour-pulse direction: 0 means rising and 1 means falling.
    /// </summary>
    public int PatternsDone;
    /// <summary>
    /// Rolled for each pattern group. FormOnePatternFrame leaves the group once PatternsDone
    /// reaches this value.
    /// </summary>
    public int PatternsUntilNext;
    /// <summary>
    /// Latched by HpIncrement once the HP bar has filled, so that later HP changes are not
    /// overwritten by the fill.
    /// </summary>
    public bool InitialHpRendered;
    public int HpShown;
    public bool ShieldShown;
    public bool DressShown;
    /// <summary>
    /// Both cels cycle through 0 to 3. ShieldAndDress and DressAnimation update them.
    /// </summary>
    public int ShieldCel;
    public int DressCel;

    public const int DefeatShakeStart = 5;
    public const int DefeatShakeEnd = 464;
    public const int DefeatFadeStart = 384;
    public const int DefeatFadeTicksPerStep = 4;
    public const int DefeatTotal = 590;

    /// <summary>
    /// Set by BgTransitionFrame when the third gust of a transition ends.
    /// </summary>
    public int BackgroundId;
    /// <summary>
    /// Gust index (0 to 2) and calls made within the current gust. TransitionProgress and
    /// GustId/GustCalls expose them.
    /// </summary>
    private int _gustId;
    private int _gustCalls;

    /// <summary>
    /// Colour indices passed to laser spawns: ColLaser for the purple lasers and ColWhite for the
    /// aimed and radial ones.
    /// </summary>
    private const int ColLaser = 4;
    private const int ColWhite = 7;
    /// <summary>
    /// A scratch value shared by all patterns. Each pattern writes it at its own start frame, as a
    /// rank-based speed, interval, step or end frame. Patterns that run in the same frame therefore
    /// read whatever the last writer left.
    /// </summary>
    private int _state;

    /// <summary>
    /// Used for random X ranges and sweep limits.
    /// </summary>
    private const int ScreenW = 640;
    private const int ScreenH = 400;

    /// <summary>
    /// Size of the bird pool; BirdSpawn drops a bird when every slot is alive.
    /// </summary>
    public const int BirdCount = 30;
    public const int BirdW = 32;
    public const int BirdH = 32;
    /// <summary>
    /// A newly spawned bird waits this many UpdateBirds calls before it moves or fires.
    /// </summary>
    public const int BirdHatchTicks = 25;
    /// <summary>
    /// Fire modes passed to BirdsFire.
    /// </summary>
    public const int BpgAimed = 0;
    public const int BpgSixRing = 1;
    public const int BpgRandomRain = 2;

    public const int VortexCount = 2;
    public const int VortexW = 32;
    public const int VortexH = 32;
    /// <summary>
    /// Speed of every pellet a vortex fires.
    /// </summary>
    private const int VortexPelletSpeed = 112;
    /// <summary>
    /// Latches once WandRaise has finished inside Vortices, so the wand is not raised again every
    /// frame.
    /// </summary>
    private bool _vortWandDone;

    /// <summary>
    /// The WandRaise counter, shared by every pattern that raises the wand. WandStage becomes 1 on
    /// the second call and 2 on the last call, and patterns set it back to 0.
    /// </summary>
    private int _wandFrame;
    public int WandStage;

    public const int ParticleCount = 30;

    /// <summary>
    /// Radii for the snowflake detonation: the first outer radius shrinks by 6 while the others
    /// grow, until it reaches 8 or less.
    /// </summary>
    public int SnowRadiusOuter1;
    public int SnowRadiusOuter2;
    public int SnowRadiusInner;
    private const int SnowHitboxW = 96;
    private const int SnowRadiusMax = 48;
    private const int FlakeW = 8;
    private const int FlakeH = 8;
    /// <summary>
    /// SnowflakeState values: -1 idle, 0 raising the wand, 1 launch, 2 moving, 3 detonation starts;
    /// from 3 on it counts up once per frame.
    /// </summary>
    public const int SnowFlakeMoving = 2;
    public const int SnowDetonationStart = 3;
    public const int SnowDetonationActive = 5;

    /// <summary>
    /// Current rotation of the A2 orb rings, and the frame interval between volleys, which is also
    /// the rotation step.
    /// </summary>
    private int _ringsAngleA2;
    private int _ringsInterval;
    /// <summary>
    /// Fixed X of 180, used as a laser origin and as a centre passed to PolarX.
    /// </summary>
    private const int SealOriginDistanceX1 = 180;
    private const int FaceOriginY = 120;
    /// <summary>
    /// The player's X when the first aimed laser fires. The second laser aims at its mirror image.
    /// </summary>
    private int _laserTargetFirst;

    /// <summary>
    /// Colour pulse channels for form 2, stepped every 10 frames. R and G top out at 10 and B at 6.
    /// </summary>
    private int _pulseR;
    private int _pulseG;
    private int _pulseB;

    /// <summary>
    /// Leaf lifecycle: 0 free, 1 flying spark, 2 to 5 splash cels advanced every 4 frames, 6
    /// falling leaf.
    /// </summary>
    public const int LeafCount = 30;
    public const int LeafW = 8;
    public const int LeafH = 8;
    public const int LfFree = 0;
    public const int LfSpark = 1;
    public const int LfSplash = 2;
    public const int LfSplashDone = 5;
    public const int LfLeaf = 6;

    /// <summary>
    /// Origins of the ten purple lasers, rolled at frame 50 of PurpleLasers.
    /// </summary>
    public readonly int[] SpawnerX = new int[10];
    public readonly int[] SpawnerY = new int[10];
    /// <summary>
    /// Bird pool. Positions and velocities are in sixteenths of a pixel, so BirdLeft 5120 is x =
    /// 320.
    /// </summary>
    public readonly bool[] BirdAlive = new bool[30];
    public readonly int[] BirdLeft = new int[30];
    public readonly int[] BirdTop = new int[30];
    private readonly int[] _birdVx = new int[30];
    private readonly int[] _birdVy = new int[30];
    public readonly int[] BirdHatch = new int[30];
    public readonly int[] VortexLeft = new int[2];
    public readonly int[] VortexTop = new int[2];
    /// <summary>
    /// Egg positions in pixels, filled from index 0 while the spawner flies; _eggsAlive is the
    /// count.
    /// </summary>
    public readonly int[] EggLeft = new int[30];
    public readonly int[] EggTop = new int[30];
    /// <summary>
    /// Vertical particles used in phases 3 and 7, in pixels.
    /// </summary>
    public readonly bool[] ParticleAlive = new bool[30];
    public readonly int[] ParticleLeft = new int[30];
    public readonly int[] ParticleTop = new int[30];
    public readonly int[] ParticleVy = new int[30];
    public readonly int[] ParticleAge = new int[30];
    /// <summary>
    /// Rising particles used in phase 5; each one dies at age 100.
    /// </summary>
    public readonly bool[] WavyAlive = new bool[30];
    public readonly int[] WavyLeft = new int[30];
    public readonly int[] WavyTop = new int[30];
    public readonly int[] WavyAge = new int[30];
    /// <summary>
    /// Stays at 1000 until the form-1 defeat sets it to 0. Update then increments it once per
    /// form-2 frame.
    /// </summary>
    public int Form2Ticks { get; private set; } = 1000;
    /// <summary>
    /// Horizontal particles used in form 2. X is in tenths of a pixel.
    /// </summary>
    public readonly bool[] HParticleAlive = new bool[30];
    public readonly int[] HParticleLeft = new int[30];
    public readonly int[] HParticleTop = new int[30];
    public readonly int[] HParticleVx = new int[30];
    /// <summary>
    /// Separate sweep state for the single and the double spray, so the two patterns never share a
    /// target or speed.
    /// </summary>
    private readonly CurvedSpray _sprayOnce = new CurvedSpray();
    private readonly CurvedSpray _sprayTwice = new CurvedSpray();
    /// <summary>
    /// Leaf pool. Positions are in tenths of a pixel, so 6400 spans the 640-pixel width.
    /// </summary>
    private readonly int[] _leafFlag = new int[30];
    public readonly int[] LeafLeft = new int[30];
    public readonly int[] LeafTop = new int[30];
    private readonly int[] _leafVx = new int[30];
    private readonly int[] _leafVy = new int[30];

    /// <summary>
    /// Starts form 1 at full HP with the boss box on the shield. Phase 0 of Update does the rest of
    /// the set-up.
    /// </summary>
    public Sariel(GameWorld w) : base(w)
    {
        Hp = HpForm1;
        Left = ShieldLeft;
        Top = ShieldTop;
        HitboxOrbInactive = false;
    }

    /// <summary>
    /// The boss box is 48×48, starting at Left/Top.
    /// </summary>
    public override int Width => 48;
    public override int Height => 48;
    /// <summary>
    /// Only the end of form 2 counts as a defeat; form 1 moves into phase 99 instead.
    /// </summary>
    public override bool Defeated => Phase == PhaseForm2Defeated;
    public bool IsForm2 => Phase >= PhaseForm2;

    /// <summary>
    /// Picks the colour thresholds for the form that is running.
    /// </summary>
    public override int HpFirstWhite => IsForm2 ? HpForm2FirstWhite : HpForm1FirstWhite;

    public override int HpFirstRedWhite => IsForm2 ? HpForm2FirstRedWhite : HpForm1FirstRedWhite;
    public override uint DefeatBonus => 50000;
    public override bool ClearsGame => true;
    public override int DefeatTicks() => DefeatTotal;

    /// <summary>
    /// Fills the displayed HP one point per frame, driven by PhaseFrame before it is incremented.
    /// PhaseFrame 0 shows 1, and the bar latches once PhaseFrame reaches Hp - 1.
    /// </summary>
    private void HpIncrement()
    {
        if (InitialHpRendered)
            return;
        HpShown = Math.Min(Hp, PhaseFrame + 1);
        if (PhaseFrame == Hp - 1)
            InitialHpRendered = true;
    }

    /// <summary>
    /// Every 10 frames the shield is shown and its cel set to (PhaseFrame % 40) / 10. Frame 30
    /// gives cel 3 and frame 40 wraps back to 0.
    /// </summary>
    private void ShieldAndDress()
    {
        if (PhaseFrame % 10 == 0)
        {
            ShieldShown = true;
            ShieldCel = PhaseFrame % 40 / 10;
        }

        DressAnimation();
    }

    /// <summary>
    /// Every 15 frames the dress cel is set to (PhaseFrame % 60) / 15, so it cycles 0 to 3 over 60
    /// frames.
    /// </summary>
    private void DressAnimation()
    {
        if (PhaseFrame % 15 == 0)
        {
            DressShown = true;
            DressCel = PhaseFrame % 60 / 15;
        }
    }

    /// <summary>
    /// Form-1 defeat timeline in Form1Defeated ticks: shaking and flashing on ticks 7 to 209, and
    /// form 2 starts at tick 283 (210 + 73).
    /// </summary>
    public const int Form1DefeatShakeTicks = 210;

    public const int Form1DefeatShakeStart = 7;

    /// <summary>
    /// Tick marks for TransformFrame: the front part runs 48 ticks from 208, a 4-tick pause starts
    /// at 277, and the animation ends at 320.
    /// </summary>
    public const int TransformStart = 208;
    public const int TransformFrontTicks = 48;
    public const int TransformPauseStart = 277;
    public const int TransformPauseTicks = 4;
    public const int TransformEnd = 320;
    public const int Form1DefeatTransitionTicks = 73;

    public const int Form2TransformEndTick = 38;

    public const int Form2HudReturnTick = 7;
    /// <summary>
    /// Makes the first Form1Defeated call do the one-time reset instead of counting ticks.
    /// </summary>
    private bool _form1DefeatStarted;

    /// <summary>
    /// True for as long as the form-1 defeat sequence runs.
    /// </summary>
    public override bool BlockingTransition => Phase == PhaseForm1Defeated;

    /// <summary>
    /// Cel of the form-2 transformation animation at tick <paramref name="t"/>: -1 before it
    /// starts, a fast front part, a short pause, then the slower back part.
    /// </summary>
    public static int TransformFrame(int t)
    {
        // Any tick from TransformEnd on gives the last cel, 130.
        if (t < TransformStart)
            return -1;
        if (t >= TransformEnd)
            return 130;

        var front = t - TransformStart;
        // Front part: 48 ticks are spread over cels 0 to 64. Tick 208 gives (1*65/48) - 1 = 0, and
        // tick 255 gives 48*65/48 - 1 = 64.
        if (front < TransformFrontTicks)
            return (front + 1) * 65 / 48 - 1;

        // The back part counts from tick 256. Ticks 277 to 280 hold back at 20. From tick 281 the
        // four paused ticks are subtracted, so back resumes at 21.
        var back = t - TransformStart - TransformFrontTicks;
        if (t >= TransformPauseStart + TransformPauseTicks)
            back -= TransformPauseTicks;
        else if (t >= TransformPauseStart)
            back = 20;

        const int backTicks = 60;
        // Back part: 60 ticks spread over cels 65 to 129. Tick 256 gives 65, ticks 276 to 280 hold
        // cel 86, and tick 319 gives 65 + 65 - 1 = 129, which joins cel 130 at TransformEnd.
        return 65 + (back + 1) * 65 / backTicks - 1;
    }

    public int Form1DefeatShakeLine
    {
        get
        {
            // Alternates by frame between 0x1A0 % 400 = 16 and 0x182 % 400 = 386.
            if (Phase == PhaseForm1Defeated && PhaseFrame is >= Form1DefeatShakeStart and < Form1DefeatShakeTicks)
                return (PhaseFrame % 2 == 0 ? 0x1A0 : 0x182) % 400;
            return 0;
        }
    }

    /// <summary>
    /// True on the odd ticks of the shake window, so it flashes in step with the shake line.
    /// </summary>
    public bool Form1DefeatFlash => Phase == PhaseForm1Defeated
                                    && PhaseFrame is >= Form1DefeatShakeStart and < Form1DefeatShakeTicks
                                    && PhaseFrame % 2 == 1;

    /// <summary>
    /// The first call resets the playfield and returns. Later calls count PhaseFrame through the
    /// shake and transition ticks. At tick 283 the boss is set up as form 2 in phase 100.
    /// </summary>
    private void Form1Defeated()
    {
        var w = World;
        if (!_form1DefeatStarted)
        {
            _form1DefeatStarted = true;
            PhaseFrame = 0;
            // Makes the boss invincible for the defeat sequence; form 2 clears this to 0.
            InvincibilityFrame = 399;
            w.Shots.Reset();
            w.Pellets.ResetNonClouds();
            w.Lasers.ResetAll();
            w.Orb.StageStart();
            w.Player.Left = Playfield.PlayerLeftStart;
            w.Player.Reset();
            Invincible = false;
            // Reseeds the random generator from FrameRand, so every later roll depends on that
            // value and not on rolls made in form 1.
            w.Rng = new Th01.Core.Rng.IRand(w.FrameRand);
            return;
        }

        PhaseFrame++;

        // Ticks 1 to 210 are the shake; the shake line and flash read PhaseFrame directly.
        if (PhaseFrame <= Form1DefeatShakeTicks)
            return;

        if (PhaseFrame < Form1DefeatShakeTicks + Form1DefeatTransitionTicks)
            return;

        // Resets the pattern counters, clears player invincibility and the leaf pool, and zeroes
        // the pulse colours. Form 2 then starts at pattern 0 with HP 6 and an HP bar that refills.
        PhaseFrame = 0;
        Form2Ticks = 0;
        InvincibilityFrame = 0;
        PatternCur = 0;
        PatternsDone = 0;
        Phase = PhaseForm2;
        w.PlayerInvincibilityTime = 0;
        w.PlayerInvincible = false;
        Hp = HpForm2;
        InitialHpRendered = false;
        ShieldShown = DressShown = false;
        _pulseR = _pulseG = _pulseB = 0;
        Array.Clear(_leafFlag);
    }

    public int PulseR => _pulseR;
    public int PulseG => _pulseG;
    public int PulseB => _pulseB;

    /// <summary>
    /// Every random roll in the fight goes through here and advances World.Rng, so the number and
    /// order of calls change all later patterns.
    /// </summary>
    private int Irand() => World.Rng.Next();

    /// <summary>
    /// Any rank outside the four listed falls back to the Normal value.
    /// </summary>
    private int ByRank(int easy, int normal, int hard, int lunatic) => World.Rank switch
    {
        Rank.Easy => easy,
        Rank.Normal => normal,
        Rank.Hard => hard,
        Rank.Lunatic => lunatic,
        _ => normal,
    };

    /// <summary>
    /// Counts up once per call and reports done from call number EntranceTotal onward.
    /// </summary>
    public override bool EntranceFrame()
    {
        _entranceFrame++;
        return _entranceFrame >= EntranceTotal;
    }

    public int EntranceTick => _entranceFrame;

    /// <summary>
    /// Background transition progress: 0 until the transition phase reaches frame 50, then
    /// (GustId*20+GustCalls)/60.
    /// </summary>
    public double TransitionProgress => Phase is 2 or 4 or 6 or 8 && PhaseFrame >= 50
        ? (_gustId * 20 + _gustCalls) / 60.0 : 0.0;

    /// <summary>
    /// The background the running transition phase lifts into.
    /// </summary>
    public int NextBackground => Phase switch
    {
        2 => 1,
        4 => 2,
        6 => 3,
        _ => 0,
    };

    /// <summary>
    /// Inclusive box test on the orb's top-left: Left between 314 and 346, Top between 104 and 136.
    /// </summary>
    private bool OrbHitsFace()
    {
        var orb = World.Orb;
        return orb.Left is >= FaceLeft and <= 346 && orb.Top is >= FaceTop and <= 136;
    }

    /// <summary>
    /// Passes fixed offsets to the base class's OrbPrevInside.
    /// </summary>
    public bool OrbHitsShield() => OrbPrevInside(-24, 40, -24, 40);

    /// <summary>
    /// Either test counts as a hit. The face box (64×32 at FaceLeft/FaceTop) and HitScore go to the
    /// base HitCommon.
    /// </summary>
    private void HitUpdate() =>
        HitCommon(OrbHitsFace() || OrbHitsShield(), HitScore, FaceLeft, FaceTop, 64, 32);

    /// <summary>
    /// Phase 0 runs once and sets up form 1. After that each call runs exactly one phase handler.
    /// Phase 101 and any other unlisted phase do nothing.
    /// </summary>
    public override void Update()
    {
        if (Phase == 0)
        {
            InvincibilityFrame = 0;
            Invincible = false;
            // Reseeds so that the first group roll and all form-1 patterns depend only on
            // FrameRand.
            World.Rng = new Th01.Core.Rng.IRand(World.FrameRand);
            Phase = 1;
            PatternCur = 0;
            PatternsDone = 0;
            // The first group lasts 1 to 6 finished patterns before the first background
            // transition.
            PatternsUntilNext = Irand() % 6 + 1;
            PhaseFrame = 0;
            InitialHpRendered = false;
            Left = ShieldLeft;
            Top = ShieldTop;
            BirdsReset();
            _wandFrame = 0;
            ShieldShown = DressShown = false;
            return;
        }

        switch (Phase)
        {
            case 1:
                // The arguments are the group's phase, the pattern ring bounds for PatternNext,
                // and the transition phase that follows.
                FormOnePatternFrame(1, 0, 2, 2);
                return;
            case 3:
                FormOnePatternFrame(3, 0, 1, 4);
                return;
            case 5:
                FormOnePatternFrame(5, 10, 5, 6);
                return;
            case 7:
                FormOnePatternFrame(7, 0, 2, 8);
                return;
            case 2:
                // Each transition passes its new background, the next pattern group, and the roll
                // that sets that group's length. Phase 2 leads to phase 3 with 1 to 5 patterns,
                // phase 4 to phase 5 with 3 to 6, phase 6 to phase 7 with 2 to 6, and phase 8 back
                // to phase 1 with 1 to 6.
                BgTransitionFrame(1, 3, () => Irand() % 5 + 1);
                return;
            case 4:
                BgTransitionFrame(2, 5, () => Irand() % 4 + 3);
                return;
            case 6:
                BgTransitionFrame(3, 7, () => Irand() % 5 + 2);
                return;
            case 8:
                BgTransitionFrame(0, 1, () => Irand() % 6 + 1);
                return;
            case PhaseForm1Defeated:
                Form1Defeated();
                return;
            case PhaseForm2:
                // Counts form-2 frames before the form-2 step runs.
                Form2Ticks++;
                Form2();
                return;
        }
    }

    public int GustId => _gustId;
    public int GustCalls => _gustCalls;

    /// <summary>
    /// With ringMax 1 the pattern toggles between 0 and 1. Otherwise it steps up and wraps to
    /// ringMin after ringMax, so (0, 2) runs 0→1→2→0. Each step also counts a finished pattern.
    /// </summary>
    private void PatternNext(int ringMin, int ringMax)
    {
        PatternCur = ringMax == 1 ? 1 - PatternCur : PatternCur == ringMax ? ringMin : PatternCur + 1;
        PatternsDone++;
    }

    /// <summary>
    /// One form-1 frame in this order: HP fill, counters, cosmetics, particles, birds, the current
    /// pattern, the pattern step, the orb hit, the defeat check and the group switch.
    /// </summary>
    private void FormOnePatternFrame(int phase, int ringMin, int ringMax, int nextPhase)
    {
        // The HP bar fills only during the first group; later groups start with it already
        // latched.
        if (phase == 1)
            HpIncrement();

        PhaseFrame++;
        InvincibilityFrame++;
        if (phase is 1 or 3 or 5 or 7)
            ShieldAndDress();
        if (phase == 5)
            ParticlesWavy();
        else if (phase == 3)
            ParticlesVertical(false);
        else if (phase == 7)
            ParticlesVertical(true);
        // Birds are moved and tested against the player only in the groups that spawn them; phases
        // 3 and 5 leave them frozen.
        if (phase is 1 or 7)
            UpdateBirds();

        RunPattern(phase, PatternCur);

        // A pattern that set PhaseFrame to 0 this frame has finished, so the next pattern in the
        // ring is selected.
        if (PhaseFrame == 0)
            PatternNext(ringMin, ringMax);

        HitUpdate();

        // Hp may be lowered by HitUpdate just before this check.
        if (Hp <= 0)
            Phase = PhaseForm1Defeated;

        // The group is left only when enough patterns have finished and the boss is not
        // invincible. Leaving starts the transition phase with a fresh PatternsDone and
        // PatternCur.
        if (PatternsDone >= PatternsUntilNext && !Invincible)
        {
            PatternsDone = 0;
            Phase = nextPhase;
            PatternCur = 0;
            PhaseFrame = 0;
        }
    }

    /// <summary>
    /// Maps a phase and pattern index to the pattern methods, some of which run two at once.
    /// </summary>
    private void RunPattern(int phase, int pattern)
    {
        if (phase == 1)
            switch (pattern)
            {
                case 0:
                    PurpleLasers();
                    return;
                case 1:
                    Vortices();
                    return;
                case 2:
                    BirdsOnEllipseArc();
                    return;
            }

        if (phase == 7)
        {
            // An unmatched pattern in phases 7 and 5 returns without touching PhaseFrame.
            switch (pattern)
            {
                case 0:
                    SymmetricBirdsFromBottom();
                    break;
                case 1:
                    FourSemicircleSpreads();
                    break;
                case 2:
                    VerticalStacksThenRain();
                    break;
            }

            return;
        }

        if (phase == 5)
        {
            // Patterns 1 and 4 are the 50-frame shake that ShakeLine draws, and patterns 2 and 5
            // add a rain over the aimed lasers.
            switch (pattern)
            {
                case 0:
                    FourAimedLasers();
                    break;
                case 1:
                    ShakeFor50Frames();
                    break;
                case 2:
                    FourAimedLasers();
                    RainFromTop();
                    break;
                case 3:
                    RadialStacksAndLasers();
                    break;
                case 4:
                    ShakeFor50Frames();
                    break;
                case 5:
                    FourAimedLasers();
                    RainFromTop();
                    break;
            }

            return;
        }

        if (phase == 3)
            switch (pattern)
            {
                case 0:
                    DetonatingSnowflake();
                    TwoRingsFromA2Orbs();
                    return;
                case 1:
                    AimedSlingClusters();
                    TwoRingsFromA2Orbs();
                    return;
            }

        // Reached by phase 3 with a pattern other than 0 or 1, and by phase 1 with an unmatched
        // pattern. It ends the pattern at once.
        PhaseFrame = 0;
    }

    /// <summary>
    /// Picks from [min, max) when the roll is not negative. RandY adds a 64-pixel offset, so
    /// RandY(36, 136) with a roll of 250 gives 64 + 36 + 50 = 150.
    /// </summary>
    private int RandX(int min, int max) => min + Irand() % (max - min);
    private int RandY(int min, int max) => 64 + min + Irand() % (max - min);

    /// <summary>
    /// Ten purple lasers, one every 10 frames from frame 59 to 149, each from a rolled spawner to a
    /// random X at the bottom. The pattern ends after frame 200.
    /// </summary>
    private void PurpleLasers()
    {
        if (PhaseFrame < 50)
            return;

        if (PhaseFrame == 50)
        {
            // The rank value is handed to every laser of this pattern as its laser parameter.
            _state = ByRank(68, 72, 76, 80);
            for (var i = 0; i < 10; i++)
            {
                SpawnerX[i] = RandX(120, 520);
                SpawnerY[i] = RandY(36, 136);
            }
        }

        if (PhaseFrame < 150)
        {
            // Frame 59 fires slot 0 and frame 149 fires slot 9. Frames ending in 0 to 7 show the
            // warning circle from WarningRadius.
            var i = (PhaseFrame - 50) / 10;
            if (PhaseFrame % 10 == 9)
                World.Lasers[i].Spawn(SpawnerX[i], SpawnerY[i], RandX(0, ScreenW), 400, _state, ColLaser, 25, 5);
        }
        else if (PhaseFrame > 200)
        {
            // Frames 150 to 200 are a pause; the first frame past 200 ends the pattern.
            PhaseFrame = 0;
        }
    }

    /// <summary>
    /// Kills every bird; positions and velocities are overwritten by the next spawn.
    /// </summary>
    private void BirdsReset() => Array.Clear(BirdAlive);

    /// <summary>
    /// Fills the first free slot, converting the pixel position to sixteenths. Velocities are
    /// already in sixteenths, and every new bird waits BirdHatchTicks before it moves.
    /// </summary>
    private void BirdSpawn(int left, int top, int vx, int vy)
    {
        if (left == 0)
        {
            UpdateBirds();
            return;
        }

        for (var i = 0; i < 30; i++)
            if (!BirdAlive[i])
            {
                BirdAlive[i] = true;
                _birdVx[i] = vx;
                _birdVy[i] = vy;
                BirdHatch[i] = BirdHatchTicks;
                BirdLeft[i] = left << 4;
                BirdTop[i] = top << 4;
                return;
            }
    }

    /// <summary>
    /// Pellets start 12 pixels into the 32×32 bird, from its pixel position.
    /// </summary>
    private int BirdPelletLeft(int i) => (BirdLeft[i] >> 4) + 12;

    private int BirdPelletTop(int i) => (BirdTop[i] >> 4) + 12;

    /// <summary>
    /// Only birds that are alive and hatched fire.
    /// </summary>
    private void BirdsFire(int group)
    {
        for (var i = 0; i < 30; i++)
            if (BirdAlive[i] && BirdHatch[i] == 0)
                switch (group)
                {
                    case BpgAimed:
                        World.Pellets.AddGroup(BirdPelletLeft(i), BirdPelletTop(i), PelletGroup.OneAimed, 48);
                        break;
                    case BpgSixRing:
                        // Six pellets at angles 0, 42, 84 … 210, spaced 0x2A units apart.
                        for (var k = 0; k < 6; k++)
                            World.Pellets.AddSingle(BirdPelletLeft(i), BirdPelletTop(i), k * 0x2A, 64, PelletMotion.Regular,
                                0, 0, 0);
                        break;
                    case BpgRandomRain:
                        // One gravity pellet per bird at a random angle from 128 to 255.
                        World.Pellets.AddSingle(BirdPelletLeft(i), BirdPelletTop(i), (Irand() & 0x7F) + 0x80, 64,
                            PelletMotion.Gravity, 1, 0, 0);
                        break;
                }
    }

    /// <summary>
    /// First counts down every waiting bird, then moves the hatched ones and drops any that leave 0
    /// to 10224 by 0 to 6384, which is the playfield in sixteenths.
    /// </summary>
    private void UpdateBirds()
    {
        for (var i = 0; i < 30; i++)
            if (BirdAlive[i] && BirdHatch[i] > 0)
                BirdHatch[i]--;

        var w = World;
        for (var i = 0; i < 30; i++)
            if (BirdAlive[i] && BirdHatch[i] == 0)
            {
                BirdLeft[i] += _birdVx[i];
                BirdTop[i] += _birdVy[i];
                var x = BirdLeft[i];
                var y = BirdTop[i];
                if (x < 0 || x > 10224 || y < 0 || y > 6384)
                {
                    BirdAlive[i] = false;
                    continue;
                }

                var px = x >> 4;
                var py = y >> 4;
                // The position is back in pixels here. A bird within 8 pixels horizontally and
                // from 24 above to 16 below the player's top marks the player as hit, unless the
                // player is invincible.
                if (!w.PlayerInvincible && px > w.Player.Left - 8 && px < w.Player.Left + 8
                    && py > Player.Top - 16 - 8 && py < Player.Top + 16)
                {
                    w.PlayerIsHit = true;
                    return;
                }
            }
    }

    /// <summary>
    /// Vortex pellets start 12 pixels into the 32×32 vortex.
    /// </summary>
    private int VortexPelletLeft(int left) => left + 12;
    private int VortexPelletTop(int top) => top + 12;

    private void VortexFireDown(int i) =>
        World.Pellets.AddGroup(VortexPelletLeft(VortexLeft[i]), VortexPelletTop(VortexTop[i]), PelletGroup.One,
            VortexPelletSpeed);

    /// <summary>
    /// Fires three pellets: one at the fixed angle 0x40, one aimed at the other vortex's X at
    /// height 388, and one at the reflection 0x80 - angle.
    /// </summary>
    private void VortexFireSpread(int i)
    {
        var x = VortexPelletLeft(VortexLeft[i]);
        var y = VortexPelletTop(VortexTop[i]);
        World.Pellets.AddSingle(x, y, 0x40, VortexPelletSpeed, PelletMotion.Regular, 0, 0, 0);
        var angle = AngleMath.Iatan2(388 - VortexTop[i], VortexLeft[1 - i] - VortexLeft[i]);
        World.Pellets.AddSingle(x, y, angle, VortexPelletSpeed, PelletMotion.Regular, 0, 0, 0);
        World.Pellets.AddSingle(x, y, 0x80 - angle & 255, VortexPelletSpeed, PelletMotion.Regular, 0, 0, 0);
    }

    /// <summary>
    /// Lets the renderer draw the vortices only while pattern 1 of phase 1 has reached frame 50.
    /// </summary>
    public bool VorticesShown => Phase == 1 && PatternCur == 1 && PhaseFrame >= 50;

    /// <summary>
    /// Two vortices in stages: they fire from the side walls until frame 99, rise toward the centre
    /// until the rank frame, spray in place until 199, then drift for two random legs. The pattern
    /// ends once frame 320 is reached.
    /// </summary>
    private void Vortices()
    {
        // The wand is raised over 16 frames while the pattern begins, and can be raised again
        // after frame 240.
        if (!_vortWandDone)
            _vortWandDone = WandRaise();
        if (PhaseFrame < 50)
            return;
        // The rank value is the frame at which the rise stops: 140 on Easy and 155 on Lunatic.
        if (PhaseFrame == 50)
            _state = ByRank(140, 145, 150, 155);
        // Up to frame 99 the vortices are held at x 0 and 608, y 200, and fire downward every
        // fourth frame.
        if (PhaseFrame < 100)
        {
            for (var i = 0; i < 2; i++)
            {
                VortexLeft[i] = i * 608;
                VortexTop[i] = 200;
                if (PhaseFrame % 4 == 0)
                    VortexFireDown(i);
            }
        }
        else if (PhaseFrame < _state)
        {
            // Each frame both vortices close in by 5 pixels and rise by 2. On Normal, 45 frames
            // take them to x 225 and 383 and y 110, firing down plus one angled pellet every
            // fourth frame.
            for (var i = 0; i < 2; i++)
            {
                VortexLeft[i] += i == 0 ? 5 : -5;
                VortexTop[i] -= 2;
                if (PhaseFrame % 4 == 0)
                {
                    VortexFireDown(i);
                    // This angle depends only on the vortex's height and side, not on the player.
                    var angle = AngleMath.Iatan2(400 - VortexTop[i] + 12, i * 160 - 80 + 12);
                    World.Pellets.AddSingle(VortexPelletLeft(VortexLeft[i]), VortexPelletTop(VortexTop[i]), angle,
                        VortexPelletSpeed, PelletMotion.Regular, 0, 0, 0);
                }
            }
        }
        else if (PhaseFrame < 200)
        {
            for (var i = 0; i < 2; i++)
                if (PhaseFrame % 4 == 0)
                    VortexFireSpread(i);
        }
        else if (PhaseFrame < 240)
        {
            // Rolls the direction of the first leg: 0 drifts both vortices right by 2 pixels each
            // frame, and 1 drifts them left.
            if (PhaseFrame == 200)
            {
                _dirFirst = Irand() % 2;
                if (_dirFirst == 1)
                    WandStage = 0;
            }

            for (var i = 0; i < 2; i++)
            {
                VortexLeft[i] += 2 - _dirFirst * 4;
                if (PhaseFrame % 4 == 0)
                    VortexFireSpread(i);
            }
        }
        else if (PhaseFrame < 320)
        {
            // The second leg's roll decides whether the vortices keep the first leg's direction or
            // reverse it.
            if (PhaseFrame == 240)
            {
                _dirSecond = Irand() % 2;
                if (_dirSecond == 0 && _dirFirst == 0)
                    WandStage = 0;
                else if (_dirSecond == 1 && _dirFirst == 1)
                    _vortWandDone = false;
            }

            for (var i = 0; i < 2; i++)
            {
                // Equal rolls reverse at 4 pixels per frame; different rolls keep the first
                // direction at 2 pixels per frame. First 0 then second 0 means +2 for 40 frames
                // (+80 pixels), then -4 for 80 frames (-320 pixels).
                VortexLeft[i] -= _dirSecond != _dirFirst ? 2 - _dirSecond * 4 : 4 - _dirSecond * 8;
                if (PhaseFrame % 4 == 0)
                    VortexFireSpread(i);
            }
        }
        else if (PhaseFrame > 300)
        {
            // Only reached once the earlier branches fail, that is from frame 320. It resets the
            // wand for the next run.
            PhaseFrame = 0;
            _vortWandDone = false;
            WandStage = 0;
        }
    }

    public int EggsAlive => _eggsAlive;

    /// <summary>
    /// Number of eggs placed so far, and the bird fire mode (0 aimed, 1 six-pellet ring) rolled at
    /// the hatch.
    /// </summary>
    private int _eggsAlive;
    private int _birdGroup;

    /// <summary>
    /// The spawner position is in sixteenths of a pixel, read by the renderer while
    /// BirdsOnEllipseArc runs.
    /// </summary>
    public const int SpawnCrossW = 32;
    public const int SpawnCrossH = 32;
    public int SpawnerLeft;
    public int SpawnerTop;
    private int _spawnerVx, _spawnerVy;

    /// <summary>
    /// A spawner is launched from the wand and pulled toward a centre point, leaving eggs on the
    /// way. At frame 200 the eggs hatch into birds that fly off and fire until frame 400.
    /// </summary>
    private void BirdsOnEllipseArc()
    {
        if (PhaseFrame < 40)
            return;

        if (!_arcWandDone)
            _arcWandDone = WandRaise();

        if (PhaseFrame < 50)
            return;

        // Starts at (340, 64) in pixels with a random velocity of ±64 by ±32 sixteenths. The rank
        // value is the egg interval: every 20 frames on Easy, every 8 on Lunatic.
        if (PhaseFrame == 50)
        {
            _eggsAlive = 0;
            SpawnerLeft = 5440;
            SpawnerTop = 1024;
            _spawnerVx = (4 - Irand() % 2 * 8) * 16;
            _spawnerVy = (2 - Irand() % 2 * 4) * 16;
            _state = ByRank(20, 15, 10, 8);
        }
        else if (PhaseFrame < 200)
        {
            // Velocity is nudged by 1 toward the point (5120, 2624), which is (320, 164) in
            // pixels, so the path bends around it instead of going straight.
            _spawnerVx += SpawnerLeft < 5120 ? 1 : -1;
            _spawnerVy += SpawnerTop < 2624 ? 1 : -1;
            SpawnerLeft += _spawnerVx;
            SpawnerTop += _spawnerVy;
            // An egg is laid only on interval frames, while fewer than 30 exist, and with the
            // spawner inside the 608×368 area that a 32-pixel sprite needs.
            if (PhaseFrame % _state == 0 && _eggsAlive < 30
                && SpawnerLeft >= 0 && SpawnerTop >= 0 && SpawnerLeft <= 608 * 16 && SpawnerTop <= 368 * 16)
            {
                EggLeft[_eggsAlive] = SpawnerLeft >> 4;
                EggTop[_eggsAlive] = SpawnerTop >> 4;
                _eggsAlive++;
            }
        }
        else if (PhaseFrame < 400)
        {
            // Makes each velocity component at least 4 in size, then hatches every egg into a bird
            // with speed 3 at a random angle from 128 to 255.
            if (PhaseFrame == 200)
            {
                if (Math.Abs(_spawnerVy) < 4)
                    _spawnerVy = _spawnerVy < 0 ? -4 : 4;
                if (Math.Abs(_spawnerVx) < 4)
                    _spawnerVx = _spawnerVx < 0 ? -4 : 4;
                // Eggs hatch newest first, which decides which bird gets which random angle.
                for (var i = _eggsAlive - 1; i >= 0; i--)
                {
                    var atan = (Irand() & 0x7F) + 0x80;
                    BirdSpawn(EggLeft[i], EggTop[i], AngleMath.PolarX(0, 3, atan) * 16,
                        AngleMath.PolarY(0, 3, atan) * 16);
                }

                _birdGroup = Irand() % 2;
                WandStage = 0;
            }

            // The spawner keeps flying only while it stays within 32 pixels beyond the screen
            // edges, and it stops once it crosses them.
            if (SpawnerLeft >= -512 && SpawnerTop >= -512 && SpawnerLeft <= 640 * 16 && SpawnerTop <= 400 * 16)
            {
                SpawnerLeft += _spawnerVx;
                SpawnerTop += _spawnerVy;
            }

            // Birds fire twice per 16 frames, at offsets 0 and 2.
            if (PhaseFrame % 16 == 0 || PhaseFrame % 16 == 2)
                BirdsFire(_birdGroup);
        }
        else if (PhaseFrame == 400)
        {
            PhaseFrame = 0;
            _arcWandDone = false;
        }
    }

    private bool _arcWandDone;

    /// <summary>
    /// Returns true on the 16th call in a row. The first call only arms the counter, the second
    /// sets WandStage 1, and the last sets WandStage 2 and resets the counter for the next raise.
    /// </summary>
    private bool WandRaise()
    {
        if (_wandFrame == 0)
        {
            _wandFrame = 1;
            return false;
        }

        _wandFrame++;
        if (_wandFrame == 2)
            WandStage = 1;
        if (_wandFrame == 16)
        {
            _wandFrame = 0;
            WandStage = 2;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Every 7 frames a particle spawns in the first free slot, either at the top or at y 397.
    /// Every second frame all live particles move and any that leave 0 to 398 die.
    /// </summary>
    private void ParticlesVertical(bool fromBottom)
    {
        if (PhaseFrame % 7 == 0)
        {
            for (var i = 0; i < 30; i++)
                if (!ParticleAlive[i])
                {
                    ParticleLeft[i] = Irand() % ScreenW;
                    ParticleTop[i] = fromBottom ? 397 : 0;
                    // Particles from the bottom rise at 8 plus the roll mod 15; particles from the
                    // top fall at 2 plus the roll mod 15.
                    ParticleVy[i] = fromBottom ? -(Irand() % 15) - 8 : Irand() % 15 + 2;
                    ParticleAlive[i] = true;
                    break;
                }
        }

        if (PhaseFrame % 2 != 0)
            return;

        for (var i = 0; i < 30; i++)
            if (ParticleAlive[i])
            {
                ParticleTop[i] += ParticleVy[i];
                if (ParticleTop[i] >= 399 || ParticleTop[i] < 0)
                    ParticleAlive[i] = false;
            }
    }

    public int SnowflakeState = -1;

    public int SnowflakeLeft;

    public int SnowflakeTop;
    private int _snowVx, _snowVy;
    public int SnowStarLeft;
    public int SnowStarTop;

    /// <summary>
    /// A snowflake is launched from the wand at the player every 160 frames. It detonates when it
    /// reaches the bottom, and the column around it hurts the player until the blast shrinks away.
    /// </summary>
    private void DetonatingSnowflake()
    {
        // The first frames of each run clear any earlier snowflake and set the 160-frame period.
        // Together with the 480-frame reset from the orb rings, this launches at frames 160 and
        // 320.
        if (PhaseFrame < 10)
        {
            SnowflakeState = -1;
            _state = 160;
        }

        if (PhaseFrame % _state == 0)
            SnowflakeState = 0;

        // The snowflake waits in state 0 until the 16-frame wand raise finishes.
        if (SnowflakeState == 0)
            SnowflakeState = WandRaise() ? 1 : 0;

        if (SnowflakeState == 1)
        {
            World.Sound.PlaySe(6);
            SnowflakeLeft = 5440;
            SnowflakeTop = 1024;
            var targetLeft = World.Player.Left + 16 - 4;
            // Aimed from the wand emitter at a point 12 pixels into the player. Speed 112
            // sixteenths is 7 pixels per frame.
            var angle = AngleMath.Iatan2(Player.Top + 16 - 4 - WandEmitTop, targetLeft - WandEmitLeft);
            _snowVx = AngleMath.PolarX(0, 112, angle);
            _snowVy = AngleMath.PolarY(0, 112, angle);
            SnowflakeState = SnowFlakeMoving;
        }

        if (SnowflakeState == SnowFlakeMoving)
        {
            SnowflakeTop += _snowVy;
            // At 6336 (396 pixels) the snowflake detonates. The X step is skipped on that frame.
            if (SnowflakeTop >= 6336)
            {
                SnowflakeState = SnowDetonationStart;
                WandStage = 0;
                return;
            }

            SnowflakeLeft += _snowVx;
        }

        // The blast starts with radii 48, 16 and 24 and a star near the bottom edge below the
        // snowflake.
        if (SnowflakeState == SnowDetonationStart)
        {
            SnowRadiusOuter1 = SnowRadiusMax;
            SnowRadiusOuter2 = 16;
            SnowRadiusInner = 24;
            SnowStarLeft = SnowflakeLeft >> 4;
            SnowStarTop = 400 - Irand() % 48;
            World.Sound.PlaySe(10);
        }

        // From here the state works as a frame counter, so the shrink steps at states 8, 16 … fall
        // every 8 frames.
        if (SnowflakeState >= SnowDetonationStart)
            SnowflakeState++;

        if (SnowflakeState >= SnowDetonationActive && SnowflakeState % 8 == 0)
        {
            SnowRadiusOuter1 -= 6;
            SnowRadiusOuter2 += 6;
            SnowRadiusInner += 4;
            SnowStarLeft = Irand() % 64 + (SnowflakeLeft >> 4) - 28;
            SnowStarTop = 400 - Irand() % 48;
            // The first outer radius goes 48, 42 … 6, so the seventh step (state 56) ends the
            // blast and returns the snowflake to idle.
            if (SnowRadiusOuter1 <= 8)
            {
                SnowflakeState = -1;
                return;
            }
        }

        // The blast hurts any player whose Left lies between 64 pixels left of and 32 pixels right
        // of the snowflake's X, with no height check.
        if (!World.PlayerInvincible && (SnowflakeLeft >> 4) + 32 > World.Player.Left
            && (SnowflakeLeft >> 4) - 64 < World.Player.Left && SnowflakeState >= SnowDetonationStart)
            World.PlayerIsHit = true;
    }

    /// <summary>
    /// Every interval frames, each side orb fires two pellets half a turn apart. The right orb's
    /// pair turns the opposite way to the left orb's. Each volley turns the angle by the interval
    /// itself, so Normal (12) fires at angles 0, 12, 24 …
    /// </summary>
    private void TwoRingsFromA2Orbs()
    {
        if (PhaseFrame < 5)
        {
            _ringsAngleA2 = 0;
            _ringsInterval = ByRank(18, 12, 10, 8);
        }

        if (PhaseFrame % _ringsInterval == 0)
        {
            World.Pellets.SpawnWithCloud = true;
            World.Pellets.AddSingle(A2OrbsRightCenterX, A2OrbsCenterY, -_ringsAngleA2 & 255, 56,
                PelletMotion.Regular, 0, 0, 0);
            World.Pellets.AddSingle(A2OrbsRightCenterX, A2OrbsCenterY, 128 - _ringsAngleA2 & 255, 56,
                PelletMotion.Regular, 0, 0, 0);
            World.Pellets.AddSingle(A2OrbsLeftCenterX, A2OrbsCenterY, _ringsAngleA2 & 255, 56,
                PelletMotion.Regular, 0, 0, 0);
            World.Pellets.AddSingle(A2OrbsLeftCenterX, A2OrbsCenterY, 128 + _ringsAngleA2 & 255, 56,
                PelletMotion.Regular, 0, 0, 0);
            // The & 255 keeps the angle within the 256-unit circle.
            _ringsAngleA2 = _ringsAngleA2 + _ringsInterval & 255;
        }

        // Ends the pattern at frame 480, which also ends the pattern running alongside it.
        if (PhaseFrame > 479)
            PhaseFrame = 0;
    }

    /// <summary>
    /// Fires sling pellets from random points on a radius-40 circle around the seal, one every rank
    /// interval.
    /// </summary>
    private void AimedSlingClusters()
    {
        if (PhaseFrame == 10)
            _state = ByRank(4, 3, 2, 2);

        // Fires only in frames 150 to 199 of a 200-frame window. The pattern ends at 299, so only
        // one such window occurs.
        if (PhaseFrame % 200 >= 150 && PhaseFrame % _state == 0)
        {
            var angle = Irand() & 255;
            var left = AngleMath.PolarY(320, 40, angle);
            var top = AngleMath.PolarX(SealOriginDistanceX1, 40, angle);
            World.Pellets.AddSingle(left, top, 0, 0, PelletMotion.SlingAimed, 72, 0, 0);
        }

        // Ends the pattern at frame 299.
        if (PhaseFrame >= 299)
            PhaseFrame = 0;
    }

    /// <summary>
    /// Every 7 frames a particle spawns at the bottom edge. Every second frame each live particle
    /// rises one pixel and ages by one, and it dies at age 100, about 200 frames after spawning.
    /// </summary>
    private void ParticlesWavy()
    {
        if (PhaseFrame % 7 == 0)
        {
            for (var i = 0; i < 30; i++)
                if (!WavyAlive[i])
                {
                    WavyLeft[i] = Irand() % ScreenW;
                    WavyTop[i] = 400;
                    WavyAge[i] = 0;
                    WavyAlive[i] = true;
                    break;
                }
        }

        if (PhaseFrame % 2 != 0)
            return;

        for (var i = 0; i < 30; i++)
            if (WavyAlive[i])
            {
                WavyTop[i]--;
                WavyAge[i]++;
                if (WavyAge[i] >= 100)
                    WavyAlive[i] = false;
            }
    }

    /// <summary>
    /// Read for drawing the aimed lasers; the velocity is a 16-unit step toward the last laser's
    /// target.
    /// </summary>
    public int RayOriginX, RayOriginY, RayVelX, RayVelY;
    public int RayStartFrame;
    private int _radialAngle;

    /// <summary>
    /// Sweep position shared by the bottom-bird, vertical-stack and rain-from-seal patterns. Each
    /// resets it at its own start frame.
    /// </summary>
    public int RaysTargetLeftX, RaysTargetY;

    /// <summary>
    /// Aims at the target X on the bottom edge, records the drawing step and start frame, and
    /// spawns the laser in the given slot with the rank value set by FourAimedLasers.
    /// </summary>
    private void FireAimedLaser(int slot, int originX, int originY, int targetLeft)
    {
        var angle = AngleMath.Iatan2(400 - originY, targetLeft - originX);
        RayVelX = AngleMath.PolarX(0, 16, angle);
        RayVelY = AngleMath.PolarY(0, 16, angle);
        RayStartFrame = PhaseFrame;
        World.Lasers[slot].Spawn(originX, originY, targetLeft, 400, _state, ColWhite, 50, 8);
        World.Sound.PlaySe(6);
    }

    /// <summary>
    /// Fires four aimed lasers 50 frames apart from four fixed origins, then ends the pattern after
    /// frame 300.
    /// </summary>
    private void FourAimedLasers()
    {
        if (PhaseFrame < 50)
            return;

        var playerLeft = World.Player.Left;
        if (PhaseFrame == 50)
        {
            RayOriginX = 460;
            RayOriginY = FaceOriginY;
            // The player's X at frame 50 is stored so that the second laser can aim at its mirror
            // image.
            _laserTargetFirst = playerLeft;
            _state = ByRank(60, 64, 68, 72);
            FireAimedLaser(0, RayOriginX, RayOriginY, playerLeft);
        }
        else if (PhaseFrame == 100)
        {
            RayOriginX = SealOriginDistanceX1;
            RayOriginY = FaceOriginY;
            // Aims at the mirror of the first target: a player at X 200 on frame 50 means this
            // laser aims at 439.
            FireAimedLaser(1, RayOriginX, RayOriginY, 639 - _laserTargetFirst);
        }
        else if (PhaseFrame == 150)
        {
            RayOriginX = 608;
            RayOriginY = ShieldCenterY;
            FireAimedLaser(2, RayOriginX, RayOriginY, playerLeft);
        }
        else if (PhaseFrame == 200)
        {
            RayOriginX = 24;
            RayOriginY = ShieldCenterY;
            FireAimedLaser(3, RayOriginX, RayOriginY, playerLeft);
        }
        else if (PhaseFrame > 300)
        {
            PhaseFrame = 0;
        }
    }

    /// <summary>
    /// Does nothing but end the pattern at frame 50; ShakeLine draws the shake meanwhile.
    /// </summary>
    private void ShakeFor50Frames()
    {
        if (PhaseFrame == 50)
            PhaseFrame = 0;
    }

    /// <summary>Screen shake line while a form-1 shake pattern runs; 0 otherwise.</summary>
    public int ShakeLine
    {
        get
        {
            // Frames 1 to 49 of patterns 1 and 4 in phase 5 alternate every 4 frames: frames 1 to
            // 3 give 396, frames 4 to 7 give 4.
            if (Phase == 5 && PatternCur is 1 or 4 && PhaseFrame is > 0 and < 50)
                return PhaseFrame % 8 >= 4 ? 4 : 396;
            return 0;
        }
    }

    /// <summary>
    /// Every 8 frames, drops one pellet group at a random X from height 64 at speed 44. Lunatic
    /// uses the wider random group.
    /// </summary>
    private void RainFromTop()
    {
        if (PhaseFrame % 8 != 0)
            return;

        var left = Irand() % ScreenW;
        var group = World.Rank == Rank.Lunatic ? PelletGroup.OneRandomWide : PelletGroup.One;
        World.Pellets.AddGroup(left, 64, group, 44);
    }

    /// <summary>
    /// The seal fires a rotating stream: after a sound at frame 150 and a reset at 200, it fires
    /// every 5 frames until frame 400 and ends the pattern at 450.
    /// </summary>
    private void RadialStacksAndLasers()
    {
        if (PhaseFrame < 150)
            return;

        if (PhaseFrame == 150)
        {
            _radialAngle = 0;
            _state = ByRank(60, 65, 70, 75);
            World.Sound.PlaySe(6);
            return;
        }

        if (PhaseFrame < 200)
            return;

        if (PhaseFrame == 200)
        {
            _radialAngle = 0;
            return;
        }

        if (PhaseFrame <= 400)
        {
            if (PhaseFrame % 5 != 0)
                return;

            var angle = _radialAngle;
            // The aim point lies 600 pixels from (320, 160) along the current angle, so lasers
            // reach past the screen edge.
            var targetX = AngleMath.PolarX(320, 600, angle);
            var targetY = AngleMath.PolarY(160, 600, angle);
            World.Sound.PlaySe(7);
            // Every third shot is a laser instead of a pellet. Integer division truncates toward
            // zero, so frames 210 and 225 both use laser slot 0 and frame 390 uses slot 11.
            if (PhaseFrame % 15 == 0)
                World.Lasers[(PhaseFrame - 215) / 15].Spawn(320, 160, targetX, targetY, _state, ColWhite, 20, 4);
            else
                World.Pellets.AddSingle(320, 160, angle, 100, PelletMotion.Regular, 0, 0, 0);

            // Two flanking pellets 4 angle units either side go with every shot.
            World.Pellets.AddSingle(320, 160, angle - 4 & 255, 96, PelletMotion.Regular, 0, 0, 0);
            World.Pellets.AddSingle(320, 160, angle + 4 & 255, 96, PelletMotion.Regular, 0, 0, 0);
            // Hard and Lunatic add a slower flanking pair, and Lunatic adds two slower pellets
            // down the middle.
            if (World.Rank >= Rank.Hard)
            {
                World.Pellets.AddSingle(320, 160, angle - 4 & 255, 64, PelletMotion.Regular, 0, 0, 0);
                World.Pellets.AddSingle(320, 160, angle + 4 & 255, 64, PelletMotion.Regular, 0, 0, 0);
                if (World.Rank == Rank.Lunatic)
                {
                    World.Pellets.AddSingle(320, 160, angle, 64, PelletMotion.Regular, 0, 0, 0);
                    World.Pellets.AddSingle(320, 160, angle, 48, PelletMotion.Regular, 0, 0, 0);
                }
            }

            // Each shot turns the stream by 12 units.
            _radialAngle = angle + 12 & 255;
            return;
        }

        if (PhaseFrame == 450)
            PhaseFrame = 0;
    }

    /// <summary>
    /// Pairs of mirrored birds rise from the bottom corners every 10 frames between frames 51 and
    /// 99. Every 6 frames and then every 10 frames, all hatched birds rain pellets, and the pattern
    /// ends at frame 300.
    /// </summary>
    private void SymmetricBirdsFromBottom()
    {
        if (PhaseFrame < 50)
            return;

        if (PhaseFrame == 50)
        {
            _state = ByRank(6, 7, 8, 9);
            RaysTargetLeftX = 2;
            RaysTargetY = 399;
        }
        else if (PhaseFrame < 100)
        {
            // The left spawn X grows 2 pixels per frame from 2, so it is 22 at frame 60. The right
            // spawn point is its mirror at 639 minus that value.
            RaysTargetLeftX += 2;
            if (PhaseFrame % 10 == 0)
            {
                World.Sound.PlaySe(6);
                // The X offset used for the aim is (PhaseFrame - 60) * 10: 0, 100, 200 and 300 on
                // frames 60 to 90. Later pairs lean further sideways.
                var center = (PhaseFrame - 60) * 10 + RaysTargetLeftX;
                var angle = AngleMath.Iatan2(0 - (RaysTargetY - 32), center - RaysTargetLeftX);
                var vx = AngleMath.PolarX(0, 4, angle);
                var vy = AngleMath.PolarY(0, 4, angle);
                BirdSpawn(RaysTargetX(false), RaysTargetY - 32, vx * 16, vy * 16);
                // The right bird gets the mirrored X velocity, so each pair spreads symmetrically.
                BirdSpawn(RaysTargetX(true), RaysTargetY - 32, -vx * 16, vy * 16);
            }

            if (PhaseFrame % 6 == 0)
                BirdsFire(BpgRandomRain);
        }
        else if (PhaseFrame > 100)
        {
            if (PhaseFrame % 10 == 0)
                BirdsFire(BpgRandomRain);
            if (PhaseFrame >= 300)
                PhaseFrame = 0;
        }
    }

    private void FourSemicircleSpreads()
    {
        void Ring(int count, int angle, int step, int speed)
        {
            for (var i = 0; i < count; i++, angle += step)
                World.Pellets.AddSingle(320, 160, angle & 255, speed, PelletMotion.Regular, 0, 0, 0);
        }

        if (PhaseFrame < 50)
            return;
        // Four fixed fans from (320, 160): 20 pellets 7 units apart, 10 pellets 12 apart, 8
        // pellets 14 apart, and 10 pellets 10 apart. The pattern ends after frame 150.
        if (PhaseFrame == 50)
            Ring(20, 0, 7, 32);
        else if (PhaseFrame == 60)
            Ring(10, 4, 12, 48);
        else if (PhaseFrame == 70)
            Ring(8, 4, 14, 64);
        else if (PhaseFrame == 80)
            Ring(10, 14, 10, 48);
        else if (PhaseFrame > 150)
            PhaseFrame = 0;
    }

    /// <summary>
    /// A sweep runs in from both sides; then columns rise from the bottom every 10 frames; then
    /// random rain falls from height 64. The pattern ends after frame 600.
    /// </summary>
    private void VerticalStacksThenRain()
    {
        if (PhaseFrame < 50)
            return;

        if (PhaseFrame == 50)
        {
            _state = ByRank(16, 13, 10, 8);
            RaysTargetLeftX = 2;
            RaysTargetY = 399;
        }
        else if (PhaseFrame < 130)
        {
            // Frames 51 to 129 only move the sweep marker, 8 pixels per frame.
            RaysTargetLeftX += 8;
        }
        else if (PhaseFrame == 130)
        {
            RaysTargetLeftX = 0;
        }
        else if (PhaseFrame > 150 && PhaseFrame < 350)
        {
            // Every 10 frames, each side fires a stack of four pellets at angle 192 with speeds
            // 48, 64, 80 and 96, then the columns step 32 pixels inward.
            if (PhaseFrame % 10 == 0)
            {
                var px = World.Player.Left + 16;
                for (var speed = 0; speed < 64; speed += 16)
                {
                    // A column within 32 pixels of the player's centre is skipped, so a stack
                    // never starts right under the player.
                    if (Math.Abs(px - RaysTargetX(false)) > 32)
                        World.Pellets.AddSingle(RaysTargetX(false), RaysTargetY - 8, 192, speed + 48,
                            PelletMotion.Regular, 0, 0, 0);
                    if (Math.Abs(px - RaysTargetX(true)) > 32)
                        World.Pellets.AddSingle(RaysTargetX(true), RaysTargetY - 8, 192, speed + 48,
                            PelletMotion.Regular, 0, 0, 0);
                }

                RaysTargetLeftX += 32;
                World.Sound.PlaySe(7);
            }
        }
        else if (PhaseFrame == 350)
        {
            // The sweep restarts from the top edge for the rain stage.
            RaysTargetLeftX = 0;
            RaysTargetY = 64;
        }
        else if (PhaseFrame < 550)
        {
            // Every rank interval (16 frames on Easy, 8 on Lunatic), each side fires two pellets
            // toward random points on the bottom edge, and the columns step 32 pixels.
            if (PhaseFrame % _state == 0)
            {
                for (var i = 0; i < 2; i++)
                {
                    FireRandomToBottom(false, 48);
                    FireRandomToBottom(true, 48);
                }

                RaysTargetLeftX += 32;
            }
        }
        else if (PhaseFrame > 600)
        {
            PhaseFrame = 0;
        }
    }

    /// <summary>
    /// Mirrors the left sweep position across the 640-pixel width.
    /// </summary>
    private int RaysTargetX(bool right) => right ? 639 - RaysTargetLeftX : RaysTargetLeftX;

    /// <summary>
    /// The angle is taken from the left sweep position even when firing from the right side.
    /// </summary>
    private void FireRandomToBottom(bool right, int speed)
    {
        var angle = AngleMath.Iatan2(400 - RaysTargetY, Irand() % ScreenW - RaysTargetLeftX) & 255;
        World.Pellets.AddSingle(RaysTargetX(right), RaysTargetY, angle, speed, PelletMotion.Regular, 0, 0, 0);
    }

    private int _dirFirst, _dirSecond;

    /// <summary>
    /// Every 7 frames a particle spawns at a random point with a speed of ±60 tenths. Every second
    /// frame each live particle moves and its speed decays by one toward zero.
    /// </summary>
    private void ParticlesHorizontal(int frame)
    {
        if (frame % 7 == 0)
        {
            for (var i = 0; i < 30; i++)
                if (!HParticleAlive[i])
                {
                    HParticleLeft[i] = Irand() % ScreenW * 10;
                    HParticleTop[i] = Irand() % 400;
                    HParticleVx[i] = Irand() % 2 == 0 ? -60 : 60;
                    HParticleAlive[i] = true;
                    break;
                }
        }

        if (frame % 2 != 0)
            return;

        for (var i = 0; i < 30; i++)
            if (HParticleAlive[i])
            {
                HParticleLeft[i] += HParticleVx[i];
                HParticleVx[i] += HParticleVx[i] < 0 ? 1 : -1;
                // A particle dies off screen or once its speed drops below 5. Starting at 60, that
                // takes 56 moves, about 112 frames.
                if (HParticleLeft[i] >= 6400 || HParticleLeft[i] < 0 || Math.Abs(HParticleVx[i]) < 5)
                    HParticleAlive[i] = false;
            }
    }

    /// <summary>
    /// Starts a sweep at the bottom-left corner with speed 112. The rank value written to _state
    /// becomes the per-shot sweep step.
    /// </summary>
    private void SprayInit(CurvedSpray spray)
    {
        spray.TargetX = 0;
        spray.TargetY = 400;
        spray.Speed = 112;
        spray.SubpatternId = 0;
        _state = ByRank(32, 24, 18, 16);
    }

    /// <summary>
    /// One pellet per call from the seal centre toward the sweep target. Each shot is 4 slower than
    /// the one before, and the target then moves one step.
    /// </summary>
    private void SprayFireAndAdvance(CurvedSpray spray, bool right)
    {
        var angle = AngleMath.Iatan2(spray.TargetY - SealCenterY, spray.TargetX - SealCenterX);
        World.Pellets.AddSingle(SealCenterX, SealCenterY, angle, spray.Speed, PelletMotion.Regular, 0, 0, 0);
        spray.Speed -= 4;
        spray.TargetX += right ? _state : -_state;
    }

    /// <summary>
    /// One shot per frame from frame 100: sweep right, then sweep left, then end.
    /// </summary>
    private void CurvedSprayLeftRightOnce()
    {
        if (PhaseFrame < 100)
            return;

        var spray = _sprayOnce;
        if (PhaseFrame == 100)
            SprayInit(spray);

        if (spray.SubpatternId == 0)
        {
            SprayFireAndAdvance(spray, true);
            // On Normal (step 24) the right sweep fires 27 shots with speeds 112 down to 8, and
            // stops once the target reaches 648.
            if (spray.TargetX >= ScreenW)
            {
                spray.SubpatternId = 1;
                spray.Speed = 112;
                spray.TargetX = ScreenW;
            }
        }
        else
        {
            // The left sweep restarts from 640 at full speed and ends the pattern once its target
            // passes 0.
            SprayFireAndAdvance(spray, false);
            if (spray.TargetX < 0)
                PhaseFrame = 0;
        }
    }

    /// <summary>
    /// Like the single spray but from frame 80, alternating right and left sweeps. SubpatternId
    /// counts the finished sweeps, and the fourth ends the pattern.
    /// </summary>
    private void CurvedSprayLeftRightTwice()
    {
        if (PhaseFrame < 80)
            return;

        var spray = _sprayTwice;
        if (PhaseFrame == 80)
            SprayInit(spray);

        if (spray.SubpatternId % 2 == 0)
        {
            SprayFireAndAdvance(spray, true);
            if (spray.TargetX >= ScreenW)
            {
                spray.SubpatternId++;
                spray.Speed = 112;
                spray.TargetX = ScreenW;
            }
        }
        else
        {
            SprayFireAndAdvance(spray, false);
            if (spray.TargetX < 0)
            {
                spray.SubpatternId++;
                spray.TargetX = 0;
                spray.Speed = 112;
                // Only a finished left sweep can make the count 4, so the pattern always ends
                // after right, left, right, left.
                if (spray.SubpatternId == 4)
                    PhaseFrame = 0;
            }
        }
    }

    /// <summary>
    /// A marker falls from the bottom to the seal's height, then the seal drops a burst of slow
    /// gravity pellets spread across the width, which ends the pattern.
    /// </summary>
    private void RainFromSealCenter()
    {
        if (PhaseFrame < 50)
            return;

        if (PhaseFrame == 50)
        {
            RaysTargetLeftX = 0;
            RaysTargetY = 399;
            _state = ByRank(30, 35, 40, 45);
        }

        // The marker drops 8 pixels on each odd frame. From 399 it passes 185 on frame 103, so the
        // burst comes on frame 104.
        if (RaysTargetY > SealCenterY)
        {
            if (PhaseFrame % 2 == 1)
                RaysTargetY -= 8;
        }
        else
        {
            World.Sound.PlaySe(3);
            // Pellets are spaced 640 / count pixels apart: 18 pixels for the 35 on Normal, each at
            // a random angle.
            for (var i = 0; i < _state; i++)
                World.Pellets.AddSingle(640 / _state * i, SealCenterY, Irand() & 255, 16, PelletMotion.Gravity, 1, 0, 0);
            PhaseFrame = 0;
        }
    }

    /// <summary>
    /// Exposes the leaf states to the renderer; it is the pool array itself, not a copy.
    /// </summary>
    public int[] LeafFlag => _leafFlag;

    public int LeafVelocityX(int i) => _leafVx[i];

    private bool LeafOnScreen(int i) =>
        LeafLeft[i] >= 0 && LeafTop[i] >= 0 && LeafLeft[i] < 6320 && LeafTop[i] < 3920;

    /// <summary>
    /// A leaf starts as a spark flying up from the lower half of the screen. It splashes near the
    /// top and then sways down as a falling leaf that can hit the player.
    /// </summary>
    private void SwayingLeaves(int spawnInterval)
    {
        var frame = PhaseFrame;
        // Guards the modulo against a zero or negative interval.
        if (spawnInterval < 1)
            spawnInterval = 1;

        // At most one leaf spawns per interval frame, in the first free slot.
        if (frame % spawnInterval == 0)
        {
            for (var slot = 0; slot < 30; slot++)
            {
                if (_leafFlag[slot] != LfFree)
                    continue;
                LeafLeft[slot] = Irand() % 6400;
                LeafTop[slot] = 1200 + Irand() % 1000;
                // The spark aims at a random X at height 64, and moves 40 tenths (4 pixels) per
                // move step.
                var angle = AngleMath.Iatan2(64 - LeafTop[slot] / 10, Irand() % ScreenW - LeafLeft[slot] / 10);
                _leafVx[slot] = AngleMath.PolarX(0, 40, angle);
                _leafVy[slot] = AngleMath.PolarY(0, 40, angle);
                _leafFlag[slot] = LfSpark;
                break;
            }
        }

        // Moves and hit checks happen only on even frames.
        if (frame % 2 != 0)
            return;
        for (var slot = 0; slot < 30; slot++)
        {
            var state = _leafFlag[slot];
            if (state == LfFree)
                continue;
            if (state == LfSpark)
            {
                LeafLeft[slot] += _leafVx[slot];
                LeafTop[slot] += _leafVy[slot];
                // A spark becomes a splash once it climbs above 64 pixels.
                if (LeafTop[slot] < 640)
                    _leafFlag[slot] = LfSplash;
            }
            else if (state <= LfSplashDone)
            {
                // Splash states only advance in the loop below. State 5 turns into a falling leaf
                // with a small downward speed and drift to the right.
                if (state == LfSplashDone)
                {
                    _leafFlag[slot] = LfLeaf;
                    _leafVy[slot] = 3 + Irand() % 2;
                    _leafVx[slot] = 2;
                }
            }
            else if (state == LfLeaf)
            {
                LeafLeft[slot] += _leafVx[slot];
                LeafTop[slot] += _leafVy[slot];
                _leafVy[slot]--;
                // Once the fall speed drops below -1, the leaf gets a new downward speed of 30 to
                // 49 and its sideways drift flips to ±20. This makes the leaf swing back and forth
                // as it falls.
                if (_leafVy[slot] < -1)
                {
                    _leafVy[slot] = 30 + Irand() % 20;
                    _leafVx[slot] = _leafVx[slot] < 0 ? 20 : -20;
                }

                // A leaf is freed once it falls below 400 pixels.
                if (LeafTop[slot] / 10 > 400)
                    _leafFlag[slot] = LfFree;
            }
        }

        var w = World;
        // Splash cels advance every fourth frame. A falling leaf hits the player when its point
        // lies inside a 24×24 box at the player's top-left, unless the player is invincible.
        for (var slot = 0; slot < 30; slot++)
        {
            var state = _leafFlag[slot];
            if (state is LfFree or LfSpark)
                continue;
            if (state <= LfSplashDone)
            {
                if (frame % 4 == 0)
                    _leafFlag[slot]++;
            }
            else if (state == LfLeaf && LeafTop[slot] > Player.Top * 10
                     && LeafTop[slot] < (Player.Top + 32 - 8) * 10
                     && LeafLeft[slot] / 10 > w.Player.Left && LeafLeft[slot] / 10 < w.Player.Left + 32 - 8
                     && !w.PlayerInvincible)
                w.PlayerIsHit = true;
        }
    }

    /// <summary>
    /// One form-2 frame: HP fill, counters, particles, the current pattern, the pattern step, the
    /// orb hit, the colour pulse, then the defeat check.
    /// </summary>
    private void Form2()
    {
        HpIncrement();
        PhaseFrame++;
        InvincibilityFrame++;
        ParticlesHorizontal(PhaseFrame);

        // Pattern 0 only sets a rank value and waits 100 frames. Patterns then run 0→1→2→3→4→…→8,
        // and after 8 they loop back to 4 through PatternNext(4, 8).
        switch (PatternCur)
        {
            case 0:
                _state = ByRank(56, 32, 24, 20);
                if (PhaseFrame > 100)
                    PhaseFrame = 0;
                break;
            case 1:
                CurvedSprayLeftRightOnce();
                break;
            case 2:
                RainFromSealCenter();
                break;
            case 3:
                CurvedSprayLeftRightTwice();
                break;
            case 4:
                // The _state reaching this case was last written by SprayInit in pattern 3 or 8,
                // so the leaf interval is that rank's spray step: 24 on Normal.
                SwayingLeaves(_state);
                if (PhaseFrame > 300)
                    PhaseFrame = 0;
                break;
            case 5:
                // With an interval of 500, a new leaf would need PhaseFrame to reach 500. Patterns
                // 5 to 7 end before that, so they only move the leaves already in flight.
                SwayingLeaves(500);
                if (PhaseFrame > 200)
                    PhaseFrame = 0;
                break;
            case 6:
                SwayingLeaves(500);
                CurvedSprayLeftRightOnce();
                break;
            case 7:
                SwayingLeaves(500);
                RainFromSealCenter();
                break;
            case 8:
                SwayingLeaves(32);
                CurvedSprayLeftRightTwice();
                break;
        }

        if (PhaseFrame == 0)
        {
            PatternNext(4, 8);
            // PatternNext counts the pattern in PatternsDone, which form 2 keeps as the pulse
            // direction.
            PatternsDone--;
        }

        HitUpdate();

        // Every 10 frames the pulse steps one unit in its direction. R decides when the direction
        // flips: rising, the 11th step finds R at 10 and flips; falling, the step that finds R at
        // 0 flips.
        if (PhaseFrame % 10 == 0)
        {
            if (PatternsDone == 0)
            {
                if (_pulseR < 10)
                    _pulseR++;
                else
                    PatternsDone = 1;
                if (_pulseG < 10)
                    _pulseG++;
                if (_pulseB < 6)
                    _pulseB++;
            }
            else
            {
                if (_pulseR > 0)
                    _pulseR--;
                else
                    PatternsDone = 0;
                if (_pulseG > 0)
                    _pulseG--;
                if (_pulseB > 0)
                    _pulseB--;
            }
        }

        // The form-2 defeat sets phase 101, which makes Defeated true and stops Update from
        // running any handler.
        if (Hp <= 0)
        {
            Phase = PhaseForm2Defeated;
            PhaseFrame = 0;
            InvincibilityFrame = 0;
        }
    }

    /// <summary>Radius of the warning circle before each purple laser; -1 when none is shown.</summary>
    public int WarningRadius
    {
        get
        {
            // Frames 50 to 149 of pattern 0 in phase 1 whose last digit is 0 to 7 give radii 64,
            // 56 … 8. The circle is hidden on the two frames around each laser spawn.
            if (Phase == 1 && PatternCur == 0 && PhaseFrame is >= 50 and < 150
                && PhaseFrame % 10 is not (8 or 9))
                return 64 - PhaseFrame % 10 * 8;
            return -1;
        }
    }

    /// <summary>
    /// A lead-in of 49 frames, then three gusts of 20 frames each. During each gust frame, 100
    /// random rolls are thrown away. After the third gust the background changes and the next
    /// pattern group starts.
    /// </summary>
    private void BgTransitionFrame(int newBackground, int nextPhase, Func<int> rollPatterns)
    {
        PhaseFrame++;
        // Resets the gust count left over from the previous transition.
        if (PhaseFrame == 20)
            _gustId = 0;

        if (PhaseFrame >= 50)
        {
            // The discarded rolls advance World.Rng by 6000 values over a transition, which
            // changes every later pattern roll.
            for (var i = 0; i < 100; i++)
                Irand();
            _gustCalls++;
            if (_gustCalls >= 20)
            {
                _gustCalls = 0;
                _gustId++;
                // Setting PhaseFrame back to 49 lets the next frame's increment return it to 50,
                // so every gust uses frames 50 to 69.
                PhaseFrame = 49;
                // After the third gust, PhaseFrame 0 makes the block below start the next group in
                // the same frame.
                if (_gustId >= 3)
                {
                    BackgroundId = newBackground;
                    PhaseFrame = 0;
                }
            }
        }

        if (PhaseFrame == 0 && _gustId >= 3)
            ShieldShown = false;

        DressAnimation();

        // Starts the next group with the rolled length and the wand lowered. PatternCur and
        // PatternsDone were already cleared when the group was left.
        if (PhaseFrame == 0)
        {
            Phase = nextPhase;
            PhaseFrame = 0;
            PatternsUntilNext = rollPatterns();
            WandStage = 0;
        }
    }

    public void HitUpdateForTests() => HitUpdate();

    /// <summary>
    /// Adds the fight's state in a fixed order. Reordering or adding fields changes the hash, and
    /// any state left out does not show in it.
    /// </summary>
    public override void Hash(ref StateHasher h)
    {
        h.Add(Phase);
        h.Add(PhaseFrame);
        h.Add(InvincibilityFrame);
        h.Add(Hp);
        h.Add(Invincible);
        h.Add(PatternCur);
        h.Add(_entranceFrame);
        h.Add(BackgroundId);
        h.Add(_state);
        h.Add(_wandFrame);
        h.Add(_vortWandDone);
        h.Add(_arcWandDone);
        h.Add(SnowflakeState);
        h.Add(SnowflakeLeft);
        h.Add(SnowflakeTop);
        h.Add(_snowVx);
        h.Add(_snowVy);
        h.Add(SnowStarLeft);
        h.Add(SnowStarTop);
        h.Add(SnowRadiusOuter1);
        h.Add(SnowRadiusOuter2);
        h.Add(SnowRadiusInner);
        h.Add(_ringsAngleA2);
        h.Add(_ringsInterval);
        for (var i = 0; i < 30; i++)
        {
            h.Add(ParticleAlive[i]);
            h.Add(ParticleLeft[i]);
            h.Add(ParticleTop[i]);
            h.Add(ParticleVy[i]);
            h.Add(ParticleAge[i]);
        }

        h.Add(HpShown);
        h.Add(ShieldShown);
        h.Add(DressShown);
        h.Add(ShieldCel);
        h.Add(DressCel);
        h.Add(RayVelX);
        h.Add(RayVelY);
        h.Add(RayStartFrame);
        h.Add(_laserTargetFirst);
        h.Add(_radialAngle);
        h.Add(RayOriginX);
        h.Add(RayOriginY);
        for (var i = 0; i < 30; i++)
        {
            h.Add(WavyAlive[i]);
            h.Add(WavyLeft[i]);
            h.Add(WavyTop[i]);
            h.Add(WavyAge[i]);
        }

        h.Add(RaysTargetLeftX);
        h.Add(RaysTargetY);
        h.Add(_form1DefeatStarted);
        h.Add(_pulseR);
        h.Add(_pulseG);
        h.Add(_pulseB);
        // Both spray instances are hashed, even when their pattern is not running.
        foreach (var spray in new[] { _sprayOnce, _sprayTwice })
        {
            h.Add(spray.TargetX);
            h.Add(spray.TargetY);
            h.Add(spray.Speed);
            h.Add(spray.SubpatternId);
        }

        for (var i = 0; i < 30; i++)
        {
            h.Add(HParticleAlive[i]);
            h.Add(HParticleLeft[i]);
            h.Add(HParticleTop[i]);
            h.Add(HParticleVx[i]);
        }

        for (var i = 0; i < 30; i++)
        {
            h.Add(_leafFlag[i]);
            h.Add(LeafLeft[i]);
            h.Add(LeafTop[i]);
            h.Add(_leafVx[i]);
            h.Add(_leafVy[i]);
        }

        h.Add(_dirFirst);
        h.Add(_dirSecond);
        h.Add(_eggsAlive);
        h.Add(_birdGroup);
        h.Add(SpawnerLeft);
        h.Add(SpawnerTop);
        h.Add(_spawnerVx);
        h.Add(_spawnerVy);
        for (var i = 0; i < 30; i++)
        {
            h.Add(BirdAlive[i]);
            h.Add(BirdLeft[i]);
            h.Add(BirdTop[i]);
            h.Add(_birdVx[i]);
            h.Add(_birdVy[i]);
            h.Add(BirdHatch[i]);
            h.Add(EggLeft[i]);
            h.Add(EggTop[i]);
        }

        for (var i = 0; i < 2; i++)
        {
            h.Add(VortexLeft[i]);
            h.Add(VortexTop[i]);
        }

        for (var i = 0; i < 10; i++)
        {
            h.Add(SpawnerX[i]);
            h.Add(SpawnerY[i]);
        }

        h.Add(_gustId);
        h.Add(_gustCalls);
        h.Add(PatternsDone);
        h.Add(PatternsUntilNext);
        h.Add(InitialHpRendered);
        h.Add(Left);
        h.Add(Top);
        h.Add(HitboxOrbInactive);
    }

    /// <summary>
    /// Per-spray sweep state: the target on the bottom edge, the speed of the next pellet, and the
    /// number of finished sweeps.
    /// </summary>
    private sealed class CurvedSpray
    {
        public int TargetX;
        public int TargetY;
        public int Speed;
        public int SubpatternId;
    }
}
