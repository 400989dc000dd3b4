/*
 * Runs the final boss as a per-frame state machine. Before the fight, EntranceFrame counts ticks
 * up to EntranceTotal, and ViewAt turns any tick into scroll, pan, palette and seal state; the
 * scroll lines are built at type initialization from interpolated speed knots. Update then reseeds
 * the gameplay RNG in phase 0 and alternates the pattern phases 1, 3, 5 and 7 with the timed sign
 * phases 2, 4 and 6, leaving each pattern phase on a pattern count or an HP threshold. Inside a
 * pattern phase, Choose picks a pattern and restarts PhaseFrame; the pattern reads that clock for
 * its timings and ends by setting it to 0, and AfterPattern then queues the next choice. Patterns
 * share scratch fields such as _interval, _speed and the spawner point, which the patterns that
 * use them set when they start, and Hash feeds all these fields to a StateHasher in a fixed order.
 */
using System;
using System.Collections.Generic;
using Th01.Core.Rng;

namespace Th01.Core.Game;

/// <summary>
/// The final boss: a scripted entrance, then phases of randomly chosen patterns separated by
/// sign phases.
/// </summary>
public sealed class Konngara : Boss
{
    /// <summary>Difficulty rank as an index.</summary>
    private int RankIndex => (int)World.Rank;

    /// <summary>A set of homing snakes: a five-sample trail per snake, its velocity, and the
    /// player target it locks onto.</summary>
    public sealed class Snakes
    {
        /// <summary>Trail X (five samples per snake).</summary>
        public readonly int[][] Left;

        /// <summary>Trail Y (five samples per snake).</summary>
        public readonly int[][] Top;

        /// <summary>Homing velocity X.</summary>
        public readonly int[] VelX;

        /// <summary>Homing velocity Y.</summary>
        public readonly int[] VelY;

        /// <summary>Player X the snake aims at.</summary>
        public readonly int[] TargetLeft;

        /// <summary>Whether the target is locked.</summary>
        public readonly bool[] Locked;

        /// <summary>Allocates the fixed trail arrays.</summary>
        public Snakes(int count)
        {
            // Each snake owns its own pair of five-sample arrays, so shifting one trail never
            // touches another; index 0 is the head, which SnakesUpdate moves and tests.
            Left = new int[count][];
            Top = new int[count][];
            for (int i = 0; i < count; i++)
            {
                Left[i] = new int[SnakeTrail];
                Top[i] = new int[SnakeTrail];
            }

            // The per-snake arrays are sized by the same count, and Count reads VelX's length, so
            // all of them must stay the same size.
            VelX = new int[count];
            VelY = new int[count];
            TargetLeft = new int[count];
            Locked = new bool[count];
        }

        /// <summary>How many snakes this set tracks.</summary>
        public int Count => VelX.Length;

        /// <summary>Whether slot <paramref name="i"/> still holds one — <c>Left[0] != PixelNoneNeg</c>.</summary>
        public bool Alive(int i) => Left[i][0] != PixelNoneNeg;

        /// <summary>Hashes every slot, alive or not.</summary>
        public void Hash(ref StateHasher h)
        {
            // Empty slots are hashed as well, including the trail samples they still hold, so
            // leftovers from a finished snake change the hash.
            for (int slot = 0; slot < Count; slot++)
            {
                for (int i = 0; i < SnakeTrail; i++)
                {
                    h.Add(Left[slot][i]);
                    h.Add(Top[slot][i]);
                }

                h.Add(VelX[slot]);
                h.Add(VelY[slot]);
                h.Add(TargetLeft[slot]);
                h.Add(Locked[slot]);
            }
        }
    }

    /// <summary>A snapshot of the entrance's display state at one tick.</summary>
    public readonly record struct EntranceView(
        int ScrollLine, int PanLine, int PaletteSteps, int SealStep, bool Revealed, int SealCount = 0);

    /// <summary>Hitbox left x.</summary>
    public const int HitboxLeft = 288;

    /// <summary>Hitbox top y.</summary>
    public const int HitboxTop = 120;

    /// <summary>Orb-shot hitbox width.</summary>
    public const int HitboxShotW = 112;

    /// <summary>Orb-shot hitbox height.</summary>
    public const int HitboxShotH = 56;

    /// <summary>Orb hitbox width.</summary>
    public const int HitboxOrbW = 96;

    /// <summary>Orb hitbox height.</summary>
    public const int HitboxOrbH = 72;

    /// <summary>Sword spawn x.</summary>
    public const int SwordCenterX = 410;

    /// <summary>Sword spawn y.</summary>
    public const int SwordCenterY = 70;

    /// <summary>Slash-4 corner left.</summary>
    public const int Slash4CornerX = 432;

    /// <summary>Slash-4 corner top.</summary>
    public const int Slash4CornerY = 232;

    /// <summary>Slash-5 corner left.</summary>
    public const int Slash5CornerX = 198;

    /// <summary>Slash-5 corner top.</summary>
    public const int Slash5CornerY = 198;

    /// <summary>Cup hitbox left.</summary>
    public const int CupLeft = 296;

    /// <summary>Cup hitbox top.</summary>
    public const int CupTop = 188;

    /// <summary>Cup hitbox width.</summary>
    public const int CupW = 32;

    /// <summary>Left sleeve emission left.</summary>
    public const int LeftSleeveLeft = 290;

    /// <summary>Left sleeve emission top.</summary>
    public const int LeftSleeveTop = 200;

    /// <summary>Eye emission center x.</summary>
    public const int EyeCenterX = 316;

    /// <summary>Eye emission bottom edge.</summary>
    public const int EyeBottom = 140;

    /// <summary>
    /// Right edge of the cup, CupLeft 296 plus CupW 32; CupFire emits from this edge and from
    /// CupLeft.
    /// </summary>
    private const int CupRight = 328;
    /// <summary>
    /// Cup midpoint, 296 + 32 / 2. Snakes, the aimed spray and the diamond cross's opening group
    /// start here at CupTop.
    /// </summary>
    private const int CupCenterX = 312;

    /// <summary>Diamond width.</summary>
    public const int DiamondW = 8;

    /// <summary>Diamond height.</summary>
    public const int DiamondH = 8;

    /// <summary>Full HP.</summary>
    public const int HpTotal = 18;

    /// <summary>First white health value.</summary>
    public const int HpFirstWhiteValue = 16;

    /// <summary>First red-white health value.</summary>
    public const int HpFirstRedWhiteValue = 10;

    /// <summary>Score awarded per valid orb hit.</summary>
    public const int HitScore = 10000;

    /// <summary>Boss index.</summary>
    public const int Id = 19;

    /// <summary>
    /// Offsets between the slash corners: the sword at (410, 70) plus (22, 162) gives the slash-4
    /// corner (432, 232), and that corner plus (-234, -34) gives the slash-5 corner (198, 198).
    /// </summary>
    private const int Dist2To4X = 22;
    private const int Dist2To4Y = 162;
    private const int Dist5To4X = -234;
    private const int Dist5To4Y = -34;
    /// <summary>
    /// Step45To6 walks the spawner by minus this from the slash-5 corner to (410, 70).
    /// </summary>
    private const int Dist5To6X = -212;
    private const int Dist5To6Y = 128;

    /// <summary>Slash animation gates on the phase frame.</summary>
    private const int Slash0 = 50;

    /// <summary>
    /// Further slash gates, in PhaseFrame units. SlashAnimate changes cels at each one, and the
    /// slash patterns split the spawner path at Slash2, Slash4, Slash45 and Slash6. The other
    /// patterns reuse Slash2 (100) as their start frame and Slash45 (150) for the second snake.
    /// </summary>
    private const int Slash1 = 60;
    private const int Slash2 = 100;
    private const int Slash3 = 120;
    private const int Slash4 = 140;
    private const int Slash45 = 150;
    private const int Slash5 = 160;
    private const int Slash6 = 170;

    /// <summary>Frames from slash 2 to slash 4.</summary>
    private const int FramesFrom2To4 = 40;

    /// <summary>Frames from slash 5 to slash 4.5 (negative).</summary>
    private const int FramesFrom5To45 = -10;

    /// <summary>Frames from slash 4.5 to slash 6.</summary>
    private const int FramesFrom45To6 = 20;

    /// <summary>PatternCur value meaning: choose a new pattern.</summary>
    private const int ChooseNew = 99;

    /// <summary>Trail depth of one snake.</summary>
    private const int SnakeTrail = 5;

    /// <summary>The Left marker of an empty snake slot.</summary>
    private const int PixelNoneNeg = 999;

    /// <summary>Snake lock height.</summary>
    private const int SnakeHomingThreshold = 300;

    /// <summary>
    /// Values for FaceDirection. FrameCommon picks one from the player's x each frame, and
    /// SlashBegin forces FdCenter.
    /// </summary>
    public const int FdRight = 0;
    public const int FdLeft = 1;
    public const int FdCenter = 2;

    /// <summary>Face expression: neutral.</summary>
    public const int FeNeutral = 0;

    /// <summary>Face expression: closed.</summary>
    public const int FeClosed = 1;

    /// <summary>Face expression: glare.</summary>
    public const int FeGlare = 2;

    /// <summary>Face expression: aim.</summary>
    public const int FeAim = 3;

    /// <summary>Entrance loading ticks.</summary>
    public const int GrzLoadTicks = 5;

    /// <summary>Entrance wait ticks.</summary>
    public const int WaitTicks = 40;

    /// <summary>Entrance shake ticks while below.</summary>
    public const int ShakeBelowTicks = 34;

    /// <summary>Entrance pan ticks.</summary>
    public const int PanTicks = 13;

    /// <summary>Entrance shake ticks while above.</summary>
    public const int ShakeTicks = 32;

    /// <summary>Entrance wait before the seals.</summary>
    public const int WaitSealTicks = 30;

    /// <summary>Entrance seal drawing ticks.</summary>
    public const int SealDrawTicks = 58;

    /// <summary>Entrance seal fade ticks.</summary>
    public const int SealFadeTicks = 147;

    /// <summary>Palette steps of the seal fade.</summary>
    public const int SealSteps = 16;

    /// <summary>
    /// First vsync with a nonzero scroll speed; Speeds gives 0 to every earlier line.
    /// </summary>
    private const int ScrollFirstVsync = 24;

    /// <summary>
    /// Last knot and end of the scroll: the scroll table spans ScrollLastVsync minus
    /// EntranceOriginVsync, which is 408 ticks.
    /// </summary>
    private const int ScrollLastVsync = 422;

    /// <summary>
    /// Vsync just before the first entrance tick; Speeds maps table line i to vsync 15 + i.
    /// </summary>
    private const int EntranceOriginVsync = 14;

    /// <summary>
    /// Vsync where the rounding correction in BuildScrollLines begins, which is index 158 of the
    /// speed table.
    /// </summary>
    private const int ScrollGapFirst = 172;

    public const int KujiCount = 9;
    public const int KujiTicks = 10;
    public const int KujiHoldTicks = 4;

    public const int DefeatShakeTicks = 56;
    public const int FinalScrollTicks = 398;
    public const int DefeatSequenceTicks = 548;
    public const int DefeatShakeFirst = 91;
    public const int DefeatShakeLast = 160;
    public const int DefeatPictureAppears = 155;
    public const int DefeatFadeInStart = 162;
    public const int DefeatScrollStart = 166;
    public const int DefeatScrollEnd = 426;
    public const int DefeatFadeOutStart = 318;
    public const int DefeatBlankAt = 427;

    /// <summary>Seal-draw ticks at which each seal appears.</summary>
    public static readonly int[] SealAppearTicks = [6, 33, 44, 56];

    /// <summary>
    /// Counts entrance ticks. Only EntranceFrame advances it, and nothing in this class resets it.
    /// </summary>
    private int _entranceFrame;

    /// <summary>How many ticks <see cref="EntranceFrame"/> has run.</summary>
    public int EntranceTick => _entranceFrame;

    /// <summary>
    /// Used to check the duplication of patterns
    /// </summary>
    private int _patternPrev;

    /// <summary>
    /// Patterns finished in the current phase
    /// </summary>
    private int _patternsDone;

    /// <summary>
    /// Exposes the phase's pattern counter so tests can set it. A value of 7, 9 or 6 in phase 1, 3
    /// or 5 moves the boss on to the sign phase at the next frame with no running pattern, provided
    /// it is not invincible.
    /// </summary>
    public int PatternsDoneForTests
    {
        get => _patternsDone;
        set => _patternsDone = value;
    }

    /// <summary>
    /// Frames between shots
    /// </summary>
    private int _interval;

    /// <summary>
    /// Allows for varying shot speed based on difficulty
    /// </summary>
    private int _speed;

    /// <summary>
    /// Current Direction of Konngara
    /// </summary>
    public int FaceDirection = FdCenter;

    /// <summary>
    /// SlashBegin clears this and SlashAnimate sets it again when the slash ends. The face
    /// therefore stays centered for the whole slash, while FrameCommon keeps requesting other
    /// directions.
    /// </summary>
    public bool FaceDirectionCanChange = true;

    /// <summary>
    /// Holds one of the Fe values. Next resets it to neutral on entering an odd phase, and
    /// AfterPattern resets it between patterns.
    /// </summary>
    public int FaceExpression;

    /// <summary>Sword slash animation cel, -1 when none.</summary>
    public int SlashImage = -1;

    /// <summary>
    /// Positions of the four diamonds
    /// </summary>
    public readonly int[] DiamondLeft = new int[4];

    /// <summary>
    /// Diamond order: 0 and 2 head left, while 1 and 3 are their horizontal mirrors heading right.
    /// Diamonds 0 and 1 use the bottom-left velocity and 2 and 3 the top-left one.
    /// </summary>
    public readonly int[] DiamondTop = new int[4];

    /// <summary>
    /// True from the diamond cross's launch at frame 100 until its edge rain ends.
    /// </summary>
    public bool DiamondsActive;

    /// <summary>
    /// Frames since the diamonds reached the edges
    /// </summary>
    private int _diamondsAtEdgesFrame;

    /// <summary>
    /// Computed once at launch. The bottom-left velocity aims from (316, 236) toward x 0 at the
    /// player's center height, and the top-left one aims toward (0, 64); the right-hand diamonds
    /// subtract the X part instead of adding it.
    /// </summary>
    private int _velBlX;
    private int _velBlY;
    private int _velTlX;
    private int _velTlY;

    /// <summary>
    /// Angle stepped on each cup fire in the symmetrical pattern
    /// </summary>
    private int _cupAngle;

    public override IReadOnlyList<int> FlashColors { get; } = [3, 4, 5];

    /// <summary>
    /// Two separate snake pools, so the two-snake and four-snake patterns each own their slots; the
    /// constructor marks every slot empty.
    /// </summary>
    public readonly Snakes TwoSnakes = new(2);
    public readonly Snakes FourSnakes = new(4);

    // Row wall
    public int RowLeft;
    public int RowTop;
    public bool RowActive;

    /// <summary>
    /// Direction of the next row group
    /// </summary>
    private int _rowDir;

    /// <summary>
    /// Speed of the next aimed row shot. It starts at Sp(3f) = 48 and grows by 2 per shot.
    /// </summary>
    private int _rowSpeed;

    /// <summary>
    /// Travel velocity from the left sleeve toward the (64, 64) start corner, with length 16 per
    /// frame.
    /// </summary>
    private int _rowVelX;
    private int _rowVelY;

    /// <summary>
    /// Spray angle state (byte)
    /// </summary>
    private int _sprayOffset;

    /// <summary>Spray sweep direction</summary>
    private int _sprayDelta;

    /// <summary>
    /// Shots since the last sweep reversal; the ninth shot flips _sprayDelta and resets this to 0.
    /// </summary>
    private int _sprayCount;

    // Ray end point
    public int RayEndX;
    /// <summary>
    /// RayEndX and RayEndY track the moving emitter of the edge rain, and RayActive is set for the
    /// span of that pattern.
    /// </summary>
    public int RayEndY;
    public bool RayActive;

    /// <summary>
    /// Spawner point of the slash patterns. SlashBegin resets it to the sword, each slash leg steps
    /// it, and it is snapped to the corners at Slash4 and Slash45.
    /// </summary>
    private int _spawnerLeft;

    private int _spawnerTop;
    /// <summary>
    /// Chosen at frame 100 of the laser pattern; true sweeps the laser targets from x 640 toward 0.
    /// </summary>
    private bool _rightToLeft;

    public Konngara(GameWorld w) : base(w)
    {
        // Starts at full health, with the hitbox corner at (288, 120).
        Hp = HpTotal;
        Left = HitboxLeft;
        Top = HitboxTop;
        // Both snake pools start with every slot empty. Alive tests the head's Left against 999,
        // so a zeroed array would read as a live snake.
        for (var i = 0; i < FourSnakes.Count; i++) FourSnakes.Left[i][0] = PixelNoneNeg;

        for (var i = 0; i < TwoSnakes.Count; i++) TwoSnakes.Left[i][0] = PixelNoneNeg;
    }

    /// <summary>
    /// Reports the orb hitbox size, 96 by 72.
    /// </summary>
    public override int Width => HitboxOrbW;
    public override int Height => HitboxOrbH;

    /// <summary>
    /// Only phase 7 can count as defeated, so HP at zero in an earlier phase does not end the
    /// fight.
    /// </summary>
    public override bool Defeated => Phase == 7 && Hp <= 0;

    public override uint DefeatBonus => 50000;

    public override bool ClearsGame => true;

    public override int HpFirstRedWhite => HpFirstRedWhiteValue;

    public override int HpFirstWhite => HpFirstWhiteValue;


    public override int DefeatTicks() => DefeatSequenceTicks;


    /// <summary>Fade steps of the sign during the sign phases.</summary>
    public int SiddhamSteps => Phase is 2 or 4 or 6 ? Math.Max(0, (PhaseFrame - 48) / 4) : 0;


    /// <summary>Whether the sign flashes.</summary>
    public bool SiddhamFlash => Phase is 2 or 4 or 6 && PhaseFrame >= Slash0;


    /// <summary>
    /// Picks a value for each rank; any rank other than the four named ones falls back to the
    /// normal value.
    /// </summary>
    private int ByRank(int easy, int normal, int hard, int lunatic) => World.Rank switch
    {
        Rank.Easy => easy,
        Rank.Normal => normal,
        Rank.Hard => hard,
        Rank.Lunatic => lunatic,
        _ => normal,
    };

    private int PlayerLeft => World.Player.Left;

    /// <summary>
    /// Reads Top from the Player type itself, not from World.Player as PlayerLeft does.
    /// </summary>
    private static int PlayerTop => Player.Top;

    /// <summary>
    /// Vertical middle of the player, 16 below its top; the snakes and the diamond cross aim here.
    /// </summary>
    private static int PlayerCenterY => Player.Top + 16;

    // The controller's gameplay RNG.
    private int Irand() => World.Rng.Next();

    /// <summary>
    /// Multiplies by 16 and truncates: Sp(2.5f) is 40, Sp(4.5f) is 72 and Sp(8.5f) is 136.
    /// </summary>
    private static int Sp(float v) => (int)(v * 16);

    /// <summary>
    /// Advances the entrance by one tick; true once it has run its full length.
    /// </summary>
    public override bool EntranceFrame() => ++_entranceFrame >= EntranceTotal;

    /// <summary>
    /// Each branch subtracts the previous segment's length, so scroll counts from 1 inside its
    /// segment.
    /// </summary>
    public EntranceView ViewAt(int tick)
    {
        // A tick below 1 is treated as tick 1, so the scroll table is never read at index -1.
        tick = Math.Max(tick, 1);

        // scroll is reused as the tick inside the current segment. Each branch below subtracts the
        // length of the finished segment before testing the next one.
        var scroll = tick;
        // The palette steps up once every 8 ticks from tick 13 and reaches 15 at tick 125; the pan
        // segment and everything after it force 15.
        var paletteSteps = Math.Clamp((tick - 5) / 8, 0, 15);

        if (scroll <= ScrollTicks)
        {
            // During the scroll, the line comes from the precomputed table and the pan line is
            // held at 400.
            return new(ScrollLines[scroll - 1], 400, paletteSteps, -1, false);
        }

        scroll -= ScrollTicks;
        if (scroll <= GrzLoadTicks)
        {
            return new(0, 400, paletteSteps, -1, false);
        }

        scroll -= GrzLoadTicks;
        if (scroll <= WaitTicks)
        {
            return new(0, 400, paletteSteps, -1, false);
        }

        scroll -= WaitTicks;
        if (scroll <= ShakeBelowTicks)
        {
            // The lower shake alternates the scroll line between 416 and 384 on every tick.
            return new(416 - ((scroll - 1) % 2 * 32), 400, paletteSteps, -1, false);
        }

        scroll -= ShakeBelowTicks;
        if (scroll <= PanTicks)
        {
            // The pan moves up 32 lines per tick, from 400 on its first tick to 16 on its
            // thirteenth; the scroll line follows the pan line.
            var pan = 400 - (32 * (scroll - 1));
            return new(pan, pan, 15, -1, false);
        }

        scroll -= PanTicks;
        if (scroll <= ShakeTicks)
        {
            // From here on the boss is revealed. The upper shake alternates 416 and 400 while the
            // pan line stays at 16.
            return new(416 - ((scroll - 1) % 2 * 16), 16, 15, -1, true);
        }

        scroll -= ShakeTicks;
        if (scroll <= WaitSealTicks)
        {
            return new(0, 16, 15, -1, true);
        }

        scroll -= WaitSealTicks;
        if (scroll <= SealDrawTicks)
        {
            // Counts the seals whose appear tick has passed; at segment tick 33 that is two.
            // SealStep is 0 once any seal shows and -1 before that.
            var revealed = 0;
            foreach (var t in SealAppearTicks)
            {
                if (scroll >= t) revealed++;
            }

            return new(0, 16, 15, revealed > 0 ? 0 : -1, true, revealed);
        }

        scroll -= SealDrawTicks;
        // The fade reaches 16 steps after 147 ticks; for example, tick 74 gives 74 * 16 / 147 = 8.
        // It stays capped at 16 for any tick past the entrance.
        return new(0, 16, 15,
            Math.Min(SealSteps, scroll * SealSteps / SealFadeTicks), true, SealAppearTicks.Length);
    }

    /// <summary>The background flicker: lit 12 of every 20 ticks, over ticks 10..81.</summary>
    public static bool KujiBackgroundLit(int tick) =>
        tick is >= 10 and < 82 && (tick - 10) % 20 < 12;

    #region Major state transition functions sorted by phases

    private void FaceDirectionSet(int dir)
    {
        // While a slash holds the lock, the request is dropped rather than queued, so the face
        // only turns again on a later FrameCommon.
        if (!FaceDirectionCanChange || FaceDirection == dir) return;
        FaceDirection = dir;
    }

    private void FaceExpressionSet(int e) => FaceExpression = e;

    /// <summary>
    /// Advances to the next phase and resets per-phase state.
    /// </summary>
    private void Next(int phase)
    {
        // Setting PatternCur to ChooseNew makes the new phase pick its first pattern through
        // Choose. _patternPrev is kept, so the last pattern of the previous phase can still
        // trigger a reroll.
        Phase = phase;
        PhaseFrame = 0;
        InvincibilityFrame = 0;
        PatternCur = ChooseNew;
        _patternsDone = 0;
        // Only odd phases, which are the ones that run patterns, reset the face here.
        if ((phase & 1) != 0) FaceExpressionSet(FeNeutral);
    }

    private void FrameCommon()
    {
        // PhaseFrame is the clock every pattern reads, and patterns end by setting it back to 0.
        PhaseFrame++;
        InvincibilityFrame++;
        // Left below x 198, right above 396, center between.
        FaceDirectionSet(PlayerLeft < 198 ? FdLeft : PlayerLeft > 396 ? FdRight : FdCenter);
    }

    private void Choose(int frameMin, int countOnFirstTry, int countOnSecondTry)
    {
        // Waits until more than frameMin frames have passed since the last pattern ended: 121
        // frames in phases 1, 3 and 5, and 6 frames in phase 7.
        if (PhaseFrame <= frameMin) return;

        // Restarting the clock at 1 rather than 0 keeps AfterPattern from treating the new pattern
        // as already finished.
        PhaseFrame = 1;
        PatternCur = Irand() % countOnFirstTry;

        // A pick that repeats the previous pattern gets one reroll, and the reroll may repeat it
        // again. A smaller second count narrows the reroll; for example, Choose(120, 3, 2) rerolls
        // only between patterns 0 and 1.
        if (PatternCur == _patternPrev)
        {
            PatternCur = Irand() % countOnSecondTry;
        }

        _patternPrev = PatternCur;
        // The count rises when a pattern starts. Update also requires PatternCur to be ChooseNew
        // before changing phase, so the last counted pattern still runs to its end.
        _patternsDone++;
    }

    private bool OrbCurInside()
    {
        var orb = World.Orb;
        // The orb counts as inside when its corner lies within x 288..352 and y 120..160, with the
        // bounds included.
        return orb.Left is >= HitboxLeft and <= 352
                           && orb.Top is >= HitboxTop and <= 160;
    }

    /// <summary>
    /// Passes the inside test to HitCommon together with a 96-by-40 area at the hitbox corner.
    /// </summary>
    private void HitUpdate() =>
        HitCommon(OrbCurInside(), HitScore, HitboxLeft, HitboxTop,
            HitboxOrbW, 40);

    /// <summary>
    /// After a pattern ends, reset the face and choose a new pattern.
    /// </summary>
    /// Patterns end by zeroing PhaseFrame.
    private void AfterPattern()
    {
        // A nonzero PhaseFrame means a pattern is still running or Choose is still waiting, and
        // Choose never leaves the clock at 0.
        if (PhaseFrame != 0) return;
        FaceExpressionSet(FeNeutral);
        PatternCur = ChooseNew;
    }

    private void SiddhamPhase(int nextPhase)
    {
        FrameCommon();
        HitUpdate();

        // A sign phase lasts at least 121 frames, then waits for invincibility to end before
        // moving on.
        if (!Invincible && PhaseFrame > 120) Next(nextPhase);
    }

    public override void Update()
    {
        switch (Phase)
        {
            // Phase 0 runs once. It clears the pattern state, moves to phase 1 and seeds a fresh
            // gameplay generator from World.FrameRand, so every later pattern choice follows from
            // that seed.
            case 0:
                Phase = 1;
                // _patternPrev starts at ChooseNew, a value no pattern index takes, so the first
                // Choose never rerolls.
                _patternPrev = ChooseNew;
                PatternCur = ChooseNew;
                _patternsDone = 0;
                PhaseFrame = 0;
                InvincibilityFrame = 0;
                Invincible = false;

                World.Rng = new IRand(World.FrameRand);
                break;

            // The pattern phases share one order: advance the clock, run or choose a pattern, let
            // AfterPattern catch a pattern that just ended, test for orb hits, then check the
            // exit.
            case 1:
                FrameCommon();
                switch (PatternCur)
                {
                    case 0: PatternDiamondCross(); break;
                    case 1: PatternSymmetricalFromCup(); break;
                    case 2: PatternTwoSnakes(); break;
                    case ChooseNew: Choose(120, 3, 3); break;
                }

                AfterPattern();
                HitUpdate();
                // Leaves after 7 started patterns or once HP drops below 16, but only between
                // patterns and while not invincible.
                if (!Invincible && (_patternsDone >= 7 || Hp < HpFirstWhiteValue) && PatternCur == ChooseNew)
                    Next(2);
                break;

            case 2:
                SiddhamPhase(3);
                break;

            case 3:
                FrameCommon();
                switch (PatternCur)
                {
                    case 0: PatternAimedRows(); break;
                    case 1: PatternAimedSpray(); break;
                    case 2: PatternFourSnakes(); break;
                    case 3: PatternRainFromEdges(); break;
                    case ChooseNew: Choose(120, 4, 4); break;
                }

                AfterPattern();
                HitUpdate();
                // Phase 3 leaves after 9 patterns or once HP drops below 13.
                if (!Invincible && (_patternsDone >= 9 || Hp < 13) && PatternCur == ChooseNew)
                    Next(4);
                break;

            case 4:
                SiddhamPhase(5);
                break;

            case 5:
                FrameCommon();
                switch (PatternCur)
                {
                    case 0: PatternSlashRain(); break;
                    case 1: PatternLasersAndThreeSpread(); break;
                    case 2: PatternSlashTriangular(); break;
                    // A reroll range of 2 means a reroll never lands on the triangular slash.
                    case ChooseNew: Choose(120, 3, 2); break;
                }

                AfterPattern();
                HitUpdate();
                // Phase 5 leaves after 6 patterns or once HP drops below 10.
                if (!Invincible && (_patternsDone >= 6 || Hp < HpFirstRedWhiteValue) && PatternCur == ChooseNew)
                    Next(6);
                break;

            case 6:
                SiddhamPhase(7);
                break;

            // Phase 7 has no exit; Defeated becomes true here once HP reaches 0.
            case 7:
                FrameCommon();
                switch (PatternCur)
                {
                    case 0: PatternDiamondCross(); break;
                    case 1: PatternSymmetricalFromCup(); break;
                    case 2: PatternTwoSnakes(); break;
                    case 3: PatternAimedRows(); break;
                    case 4: PatternAimedSpray(); break;
                    case 5: PatternFourSnakes(); break;
                    case 6: PatternRainFromEdges(); break;
                    case 7: PatternSlashRain(); break;
                    case 8: PatternLasersAndThreeSpread(); break;
                    case 9: PatternSlashTriangular(); break;
                    case 10: PatternSemicircleRain(); break;
                    case 11: PatternSlashAimed(); break;
                    // All twelve patterns are drawn with only a 5-frame gap, and a repeated pick
                    // rerolls between the diamond cross and the cup pattern.
                    case ChooseNew: Choose(5, 12, 2); break;
                }

                AfterPattern();
                HitUpdate();
                break;
        }
    }

    #endregion


    #region Pattern functions sorted by phase order

    /// <summary>
    /// Spawn a gravity-affected pellet
    /// </summary>
    private void RainFire(int left, int top, int angle, int speed) =>
        World.Pellets.AddSingle(left, top, angle, speed,
            PelletMotion.Gravity, 1);

    /// <summary>The x a snake aims at for a player at <paramref name="toLeft"/>.</summary>
    private static int SnakeTargetOffsetLeft(int toLeft) => toLeft + 16 - 4;

    private void SnakeWobblyAim(Snakes s, int i, int toLeft, int speed)
    {
        // Angle from the head to a point 12 right of toLeft at the player's center height, masked
        // to 0..255.
        var theta = AngleMath.Iatan2(PlayerCenterY - s.Top[i][0], SnakeTargetOffsetLeft(toLeft) - s.Left[i][0]) & 0xFF;

        // A random swerve of plus or minus 40 on every call gives the snake its wobble, using one
        // RNG draw per call.
        theta = (theta + (Irand() % 2 == 0 ? 40 : -40)) & 0xFF;

        s.VelX[i] = AngleMath.PolarX(0, speed, theta);
        s.VelY[i] = AngleMath.PolarY(0, speed, theta);
    }

    private void SnakeSpawn(Snakes s, int i, int originX, int originY)
    {
        // Every trail sample starts at the origin, so the trail unfolds from a single point;
        // writing Left[0] also marks the slot as alive.
        for (var k = 0; k < SnakeTrail; k++)
        {
            s.Left[i][k] = originX;
            s.Top[i][k] = originY;
        }

        // A new snake aims at the player's current x at speed 6; from then on SnakesUpdate re-aims
        // it at speed 7.
        SnakeWobblyAim(s, i, PlayerLeft, 6);
    }

    /// <summary>
    /// Re-aims each live snake at its target, locks the target once the snake is low enough,
    /// moves the trail and tests the head against the player.
    /// </summary>
    private void SnakesUpdate(Snakes s)
    {
        for (var i = 0; i < s.Count; i++)
        {
            if (!s.Alive(i)) continue;

            // Until the snake locks, its target follows the player's x every frame; once the head
            // passes y 300, the target freezes.
            if (!s.Locked[i]) s.TargetLeft[i] = PlayerLeft;

            SnakeWobblyAim(s, i, s.TargetLeft[i], 7);

            if (s.Top[i][0] > SnakeHomingThreshold) s.Locked[i] = true;

            // The trail shifts from tail to head before the head moves, so sample 1 holds the
            // head's position from the previous frame.
            for (var k = SnakeTrail - 1; k >= 1; k--)
            {
                s.Left[i][k] = s.Left[i][k - 1];
                s.Top[i][k] = s.Top[i][k - 1];
            }

            s.Left[i][0] += s.VelX[i];
            s.Top[i][0] += s.VelY[i];

            // Only the head is tested. A hit needs x strictly between PlayerLeft and PlayerLeft +
            // 24, and y strictly between the player's top (10 lower while sliding) and top + 24.
            if (s.Left[i][0] <= PlayerLeft || s.Left[i][0] >= PlayerLeft + 32 - 8) continue;
            if (s.Top[i][0] <= PlayerTop + (World.PlayerSliding ? 0xA : 0)
                || s.Top[i][0] >= PlayerTop + 32 - 8) continue;
            if (!World.PlayerInvincible) World.PlayerIsHit = true;
        }
    }

    private void PatternDiamondCross()
    {
        var world = World;

        if (PhaseFrame == 10) FaceExpressionSet(FeNeutral);

        if (PhaseFrame < Slash2) return;

        // At frame 100 the pattern launches. All four diamonds start at (316, 236), a rank-chosen
        // group of 22 to 28 fires from the cup, and the rain interval is set.
        if (PhaseFrame == Slash2)
        {
            var group = ByRank(22, 24, 27, 28);
            var ang = AngleMath.Iatan2(PlayerCenterY - 236, -316);
            _velBlX = AngleMath.PolarX(0, 7, ang);
            _velBlY = AngleMath.PolarY(0, 7, ang);
            ang = AngleMath.Iatan2(-172, -316);
            _velTlX = AngleMath.PolarX(0, 7, ang);
            _velTlY = AngleMath.PolarY(0, 7, ang);
            for (var i = 0; i < 4; i++)
            {
                DiamondLeft[i] = EyeCenterX;
                DiamondTop[i] = 236;
            }

            DiamondsActive = true;
            world.Pellets.AddGroup(CupCenterX, CupTop, (PelletGroup)group, Sp(3f));
            _interval = ByRank(18, 16, 14, 12);
            world.Sound.PlaySe(12);
        }
        else if (DiamondLeft[0] > 0)
        {
            // Diamond 0's position decides the stage. In the first stage the diamonds fly until
            // diamond 0 reaches x 0 or less.
            DiamondLeft[0] += _velBlX;
            DiamondTop[0] += _velBlY;
            DiamondLeft[1] -= _velBlX;
            DiamondTop[1] += _velBlY;
            DiamondLeft[2] += _velTlX;
            DiamondTop[2] += _velTlY;
            DiamondLeft[3] -= _velTlX;
            DiamondTop[3] += _velTlY;
            if (DiamondLeft[0] > 0) return;

            // Snaps to the side edges, absorbing any overshoot: the left pair goes to 0 and the
            // right pair to 632, which is 640 minus DiamondW.
            DiamondLeft[0] = 0;
            DiamondLeft[2] = 0;
            DiamondLeft[1] = 632;
            DiamondLeft[3] = 632;
        }
        else if (DiamondTop[0] > 64)
        {
            // In the second stage the bottom pair rises 3 per frame while the top pair closes
            // inward 6 per frame, until diamond 0 reaches y 64.
            DiamondTop[0] -= 3;
            DiamondTop[1] -= 3;
            DiamondLeft[2] += 6;
            DiamondLeft[3] -= 6;

            if (DiamondTop[0] > 64) return;
            DiamondTop[0] = 64;
        }
        else if (_diamondsAtEdgesFrame < 200)
        {
            // The third stage rains for 200 frames; the counter was zeroed at the end of the stage
            // that led here.
            _diamondsAtEdgesFrame++;
            if (_diamondsAtEdgesFrame % _interval == 0)
            {
                var speed = Sp(2.5f);

                var left = 0;
                // The left-edge pellet starts at a random height and aims at a point on y 400
                // right of x 240. The right-edge pellet aims at a point left of x 400, and the two
                // top pellets go from and to random x.
                var top = 64 + Irand() % 200;
                var toLeft = 240 + Irand() % 400;
                world.Pellets.AddSingle(left, top, AngleMath.Iatan2(400 - top, toLeft - left), speed,
                    PelletMotion.Regular);
                left = 632;
                top = 64 + Irand() % 200;
                toLeft = Irand() % 400;
                world.Pellets.AddSingle(left, top, AngleMath.Iatan2(400 - top, toLeft - left), speed,
                    PelletMotion.Regular);
                for (var i = 0; i < 2; i++)
                {
                    left = Irand() % 640;
                    top = 64;
                    toLeft = Irand() % 640;
                    world.Pellets.AddSingle(left, top, AngleMath.Iatan2(400 - top, toLeft - left), speed,
                        PelletMotion.Regular);
                }

                left = Irand() % 640;
                // An aimed group from a random x on the top line completes each volley.
                world.Pellets.AddGroup(left, 64, PelletGroup.OneAimed, speed);
            }

            return;
        }
        else
        {
            // In the last stage the rain is over, so the pattern ends and the diamonds are hidden.
            PhaseFrame = 0;
            DiamondsActive = false;
        }

        // Reached only on the launch frame and on frames where a stage finishes, leaving the edge
        // counter at 0 for the next stage or the next run.
        _diamondsAtEdgesFrame = 0;
    }

    private void CupFire(int angle)
    {
        // Two pellets with the same angle and _speed, one from each cup edge, 32 pixels apart.
        World.Pellets.AddSingle(CupRight, CupTop, angle, _speed, PelletMotion.Regular);
        World.Pellets.AddSingle(CupLeft, CupTop, angle, _speed, PelletMotion.Regular);
    }

    private void PatternSymmetricalFromCup()
    {
        if (PhaseFrame == 10) FaceExpressionSet(FeClosed);
        if (PhaseFrame < Slash2) return;

        if (PhaseFrame == Slash2)
        {
            // Frame 100 resets the sweep to angle 64, with a rank speed of 80, 80, 96 or 112.
            _cupAngle = 64;
            _speed = ByRank(Sp(5f), Sp(5f), Sp(6f), Sp(7f));
        }

        // Frames 100..139 fire a volley every 8 frames at the fixed angle 64.
        if (PhaseFrame < Slash4 && PhaseFrame % 8 == 0)
        {
            CupFire(64);
        }
        else if (PhaseFrame < 220 && PhaseFrame % 8 == 0)
        {
            // Frames 140..219 open the angle by 5 per volley and fire a mirrored pair at 64 + d
            // and 64 - d, for example 69 and 59 at frame 144. After ten volleys the angle is 114.
            _cupAngle = (_cupAngle + 5) & 0xFF;
            CupFire(_cupAngle);
            CupFire(128 - _cupAngle);
        }
        else if (PhaseFrame < 300 && PhaseFrame % 8 == 0)
        {
            // Frames 220..299 swing the angle back 12 per volley, and ten volleys take it from 114
            // to 250 after masking.
            _cupAngle = (_cupAngle - 12) & 0xFF;
            CupFire(_cupAngle);
            CupFire(128 - _cupAngle);
        }
        else if (PhaseFrame >= 300)
        {
            PhaseFrame = 0;
        }
    }

    private void PatternTwoSnakes()
    {
        var world = World;

        if (PhaseFrame == 10) FaceExpressionSet(FeGlare);
        if (PhaseFrame < Slash2) return;

        if (PhaseFrame == Slash2)
        {
            // Frame 100 clears both locks, spawns snake 0 at the cup and marks slot 1 empty until
            // it spawns at frame 150.
            TwoSnakes.Locked[0] = false;
            TwoSnakes.Locked[1] = false;
            SnakeSpawn(TwoSnakes, 0, CupCenterX, CupTop);
            TwoSnakes.Left[1][0] = PixelNoneNeg;
            world.Sound.PlaySe(12);
        }
        else if (PhaseFrame < 500)
        {
            // Runs until frame 500. The second snake joins at frame 150.
            SnakesUpdate(TwoSnakes);
            if (PhaseFrame == Slash45)
            {
                SnakeSpawn(TwoSnakes, 1, CupCenterX, CupTop);
                world.Sound.PlaySe(12);
            }

            // Bursts start once the frame passes 240 - 40 * RankIndex and repeat every 40 frames;
            // for example, RankIndex 3 allows them from frame 160.
            if (!(PhaseFrame > 240 - RankIndex * 40) || PhaseFrame % 40 != 0) return;

            // Starting angle offset from Irand() % 12, since 512 / 40 rounds down to 12.
            var dir = Irand() % (512 / 40);
            int left;
            int top;
            // The burst origin cycles with the frame: the eye when frame % 120 is 40, the sword at
            // 0 and the cup at 80.
            switch (PhaseFrame % 120)
            {
                case 40:
                    left = EyeCenterX;
                    top = EyeBottom;
                    break;
                case 0:
                    left = SwordCenterX;
                    top = SwordCenterY;
                    break;
                default:
                    left = CupCenterX;
                    top = CupTop;
                    break;
            }

            // Fires 10 mirrored pairs, with dir stepping 12. Speeds cycle 40, 56, 40, 72.
            for (var i = 0; i < 10; i++)
            {
                var speed = Sp(2.5f);
                speed += i % 4 switch
                {
                    0 => 0,
                    1 => Sp(1f),
                    2 => 0,
                    _ => Sp(2f),
                };

                // Each pair mirrors about angle 64, at 128 - dir and at dir.
                var aimAngle = 128 - dir;
                world.Pellets.AddSingle(left, top, aimAngle, speed, PelletMotion.Regular);
                aimAngle = dir;
                world.Pellets.AddSingle(left, top, aimAngle, speed, PelletMotion.Regular);
                dir = (dir + 12) & 0xFF;
            }

            world.Sound.PlaySe(7);
        }
        else
        {
            PhaseFrame = 0;
        }
    }

    private void PatternAimedRows()
    {
        var world = World;

        if (PhaseFrame == 10) FaceExpressionSet(FeNeutral);
        if (PhaseFrame < Slash2) return;

        if (PhaseFrame == Slash2)
        {
            // The row heads up-left from the left sleeve at 16 per frame.
            var ang = AngleMath.Iatan2(-136, -226);
            _rowVelX = AngleMath.PolarX(0, 16, ang);
            _rowVelY = AngleMath.PolarY(0, 16, ang);
            RowLeft = LeftSleeveLeft;
            RowTop = LeftSleeveTop;
            _rowSpeed = Sp(3f);
            RowActive = true;
            world.Sound.PlaySe(12);
            // 99 marks the travel stage before the sweep.
            _rowDir = 99;
            _interval = ByRank(12, 10, 8, 6);
        }
        else if (_rowDir == 99)
        {
            // The row travels until its y reaches 64, then snaps to the corner (64, 64) and starts
            // sweeping right.
            RowLeft += _rowVelX;
            RowTop += _rowVelY;
            if (RowTop > 64) return;
            RowLeft = 64;
            RowTop = 64;
            _rowDir = 0;
        }
        else if (_rowDir < 99)
        {
            // _rowDir 0 moves right 8 per frame, 1 moves left 8, and 2 or more holds x while the
            // row drops.
            RowLeft += 8 + (_rowDir == 0 ? 0 : _rowDir == 1 ? -16 : -8);
            // The drop counts _rowDir from 2 up to 10 (512 / 50), giving 8 frames of 8 pixels. The
            // row then heads back across the screen: right of x 320 it goes left, otherwise right.
            if (_rowDir >= 2)
            {
                RowTop += 8;
                _rowDir++;
                if (_rowDir >= 512 / 50) _rowDir = RowLeft > 320 ? 1 : 0;
            }

            // Reaching x 576 or 64 clamps the row and starts a drop on the next frame.
            if (RowLeft > 576)
            {
                _rowDir = 2;
                RowLeft = 576;
            }
            else if (RowLeft < 64)
            {
                _rowDir = 2;
                RowLeft = 64;
            }

            // Rows start at y 64 and each drop adds 64, so the pattern ends when the third drop
            // reaches 256.
            if (RowTop >= 256)
            {
                PhaseFrame = 0;
                RowActive = false;
                return;
            }

            // Shots fire only during horizontal sweeps, every _interval frames, each one 2 faster
            // than the last.
            if (_rowDir >= 2 || PhaseFrame % _interval != 0) return;

            world.Pellets.AddGroup(RowLeft, RowTop, PelletGroup.OneAimed, _rowSpeed);
            _rowSpeed += 2;
        }
    }

    private void PatternAimedSpray()
    {
        if (PhaseFrame == 10) FaceExpressionSet(FeClosed);
        if (PhaseFrame < Slash2) return;

        if (PhaseFrame == Slash2)
        {
            _sprayOffset = 32;
            _sprayDelta = -8;
            _sprayCount = 0;
            _interval = ByRank(5, 4, 3, 2);
        }

        // From frame 100, every _interval frames one pellet leaves the cup, aimed from (278, 184)
        // toward the player's corner plus the sweep offset.
        if (PhaseFrame % _interval == 0)
        {
            var ang = AngleMath.Iatan2(PlayerTop - 184, PlayerLeft - 278) & 0xFF;
            ang = (ang + _sprayOffset) & 0xFF;
            // The offset walks 32, 24 and onward by 8 per shot, and the step flips every nine
            // shots, so the offsets used swing between 32 and -40 (216 after masking).
            _sprayOffset = (_sprayOffset + _sprayDelta) & 0xFF;
            _sprayCount++;
            if (_sprayCount > 8)
            {
                _sprayDelta *= -1;
                _sprayCount = 0;
            }

            World.Pellets.AddSingle(CupCenterX, CupTop, ang, Sp(3f), PelletMotion.Regular);
        }

        // Ends at frame 700.
        if (PhaseFrame >= 700) PhaseFrame = 0;
    }

    private void PatternFourSnakes()
    {
        var world = World;

        if (PhaseFrame == 10) FaceExpressionSet(FeGlare);
        if (PhaseFrame < Slash2) return;

        if (PhaseFrame == Slash2)
        {
            // Frame 100 clears every lock, spawns snake 0 from the cup and empties slots 1..3.
            // Later spawns come at frame 150 from the cup and at 200 and 250 from the left sleeve.
            for (var i = 0; i < FourSnakes.Count; i++) FourSnakes.Locked[i] = false;
            SnakeSpawn(FourSnakes, 0, CupCenterX, CupTop);
            for (var i = 1; i < FourSnakes.Count; i++) FourSnakes.Left[i][0] = PixelNoneNeg;

            _interval = ByRank(18, 16, 14, 12);
            world.Sound.PlaySe(12);
        }
        else if (PhaseFrame < 400)
        {
            SnakesUpdate(FourSnakes);
            if (PhaseFrame == Slash45)
            {
                SnakeSpawn(FourSnakes, 1, CupCenterX, CupTop);
                world.Sound.PlaySe(12);
            }

            if (PhaseFrame == 200)
            {
                SnakeSpawn(FourSnakes, 2, LeftSleeveLeft, LeftSleeveTop);
                world.Sound.PlaySe(12);
            }

            if (PhaseFrame != 250) return;
            SnakeSpawn(FourSnakes, 3, LeftSleeveLeft, LeftSleeveTop);
            world.Sound.PlaySe(12);
        }
        else
        {
            PhaseFrame = 0;
        }
    }

    private void PatternRainFromEdges()
    {
        void Move(int dx, int dy) { RayEndX += dx; RayEndY += dy; }

        var world = World;

        if (PhaseFrame == 10) FaceExpressionSet(FeAim);
        if (PhaseFrame < Slash2) return;

        if (PhaseFrame == Slash2)
        {
            // The ray starts at (0, 264) on the left edge.
            RayEndX = 0;
            RayEndY = 264;
            RayActive = true;
            _interval = ByRank(5, 3, 2, 2);
        }

        // Ray travels along the screen edges
        if (PhaseFrame < 125)
        {
            // Frames 100..124 move the ray up 8 per frame, from 264 to 64. Each later leg snaps to
            // its corner first, so overshoot never builds up.
            Move(0, -8);
        }
        else if (PhaseFrame == 125)
        {
            // Frames 125..204 cross the top to the right, 205..229 go down the right edge,
            // 230..254 go back up, 255..334 cross the top again and 335..359 go down the left
            // edge.
            RayEndX = 0;
            RayEndY = 64;
            Move(8, 0);
        }
        else if (PhaseFrame < 205)
        {
            Move(8, 0);
        }
        else if (PhaseFrame == 205)
        {
            RayEndX = 639;
            RayEndY = 64;
            Move(0, 8);
        }
        else if (PhaseFrame < 230)
        {
            Move(0, 8);
        }
        else if (PhaseFrame == 230)
        {
            RayEndX = 639;
            RayEndY = 264;
            Move(0, -8);
        }
        else if (PhaseFrame < 255)
        {
            Move(0, -8);
        }
        else if (PhaseFrame == 255)
        {
            RayEndX = 639;
            RayEndY = 64;
            Move(-8, 0);
        }
        else if (PhaseFrame < 335)
        {
            Move(-8, 0);
        }
        else if (PhaseFrame == 335)
        {
            RayEndX = 0;
            RayEndY = 64;
            Move(0, 8);
        }
        else if (PhaseFrame < 360)
        {
            Move(0, 8);
        }
        else if (PhaseFrame == 360)
        {
            // Frame 360 steps back 8 and ends the pattern. The two checks below still run with
            // PhaseFrame at 0, so this frame also plays the sound and fires.
            RayEndY -= 8;
            RayActive = false;
            PhaseFrame = 0;
        }

        if (PhaseFrame % 10 == 0) world.Sound.PlaySe(6);
        if (PhaseFrame % _interval != 0) return;

        // Two gravity pellets at random angles 0..127 from the ray's end.
        RainFire(RayEndX, RayEndY, Irand() & 127, Sp(2f));
        RainFire(RayEndX, RayEndY, Irand() & 127, Sp(2f));
    }

    private void SlashAnimate()
    {
        var world = World;

        if (PhaseFrame < Slash0) return;

        // Cels change only on the exact gate frame; between gates the current cel holds.
        if (PhaseFrame == Slash0)
        {
            SlashImage = 0;
            world.Sound.PlaySe(8);
        }

        if (PhaseFrame < Slash1) return;
        if (PhaseFrame == Slash1) SlashImage = 1;

        if (PhaseFrame < Slash2) return;
        if (PhaseFrame == Slash2) SlashImage = 2;

        if (PhaseFrame < Slash3) return;
        if (PhaseFrame == Slash3) SlashImage = 3;

        if (PhaseFrame < Slash4) return;
        if (PhaseFrame == Slash4) SlashImage = 4;

        if (PhaseFrame < Slash5) return;
        if (PhaseFrame == Slash5) SlashImage = 5;

        if (PhaseFrame < Slash6) return;
        if (PhaseFrame == Slash6) SlashImage = 6;

        // The slash ends on frame 201. The clock is zeroed, which AfterPattern takes as the
        // pattern's end, the face is unlocked and the cel is cleared.
        if (PhaseFrame <= 200) return;

        PhaseFrame = 0;
        FaceDirectionCanChange = true;
        SlashImage = -1;
    }

    private void SlashBegin(int expression)
    {
        // The face is centered before the lock is set, because FaceDirectionSet ignores requests
        // while locked.
        FaceDirectionSet(FdCenter);
        FaceExpressionSet(expression);
        FaceDirectionCanChange = false;
        _spawnerLeft = SwordCenterX;
        _spawnerTop = SwordCenterY;
    }

    private void Step2To4(int steps)
    {
        // Each call covers steps frames of the 40-frame leg using integer division. With steps 3
        // that is 22 / 13 = 1 and 162 / 13 = 12, so the spawner falls short of (432, 232) and is
        // snapped there at Slash4. A steps value above 40 would make the divisor 0.
        _spawnerLeft += Dist2To4X / (FramesFrom2To4 / steps);
        _spawnerTop += Dist2To4Y / (FramesFrom2To4 / steps);
    }

    private void Step4To45(int steps)
    {
        // Dividing by the negative frame count flips the sign. With steps 1, x drops by 23 and y
        // by 3 per frame, from (432, 232) to (202, 202) after ten frames, before the snap to (198,
        // 198).
        _spawnerLeft -= Dist5To4X / (FramesFrom5To45 / steps);
        _spawnerTop -= Dist5To4Y / (FramesFrom5To45 / steps);
    }

    private void Step45To6(int steps)
    {
        // With steps 2, -212 / 10 = -21 and 128 / 10 = 12, so x rises by 21 and y falls by 12 per
        // call; ten calls take (198, 198) to (408, 78). A steps value above 20 would make the
        // divisor 0.
        _spawnerLeft -= Dist5To6X / (FramesFrom45To6 / steps);
        _spawnerTop -= Dist5To6Y / (FramesFrom45To6 / steps);
    }

    private void SlashRainFire()
    {
        // Two gravity pellets at speed 0 and random angles from Irand() % 127.
        RainFire(_spawnerLeft, _spawnerTop, Irand() % 127, 0);
        RainFire(_spawnerLeft, _spawnerTop, Irand() % 127, 0);
    }

    private void PatternSlashRain()
    {
        // Sets an interval of 5, 3, 2 or 1 by rank for the first leg; each later leg sets its own.
        if (PhaseFrame == 10)
        {
            SlashBegin(FeClosed);
            _interval = ByRank(5, 3, 2, 1);
        }

        SlashAnimate();
        if (PhaseFrame < Slash2) return;

        // First leg, frames 100..139: fire and step every _interval frames.
        if (PhaseFrame < Slash4 && PhaseFrame % _interval == 0)
        {
            SlashRainFire();
            Step2To4(_interval);
        }

        if (PhaseFrame == Slash4)
        {
            _spawnerLeft = Slash4CornerX;
            _spawnerTop = Slash4CornerY;
            _interval = ByRank(3, 2, 2, 2);
        }

        if (PhaseFrame < Slash4) return;

        // Second leg, frames 140..149: fire and step every frame, whatever the rank.
        if (PhaseFrame < Slash45)
        {
            SlashRainFire();
            Step4To45(1);
        }

        if (PhaseFrame == Slash45)
        {
            _spawnerLeft = Slash5CornerX;
            _spawnerTop = Slash5CornerY;
            _interval = ByRank(3, 2, 1, 1);
        }

        if (PhaseFrame < Slash45) return;

        // Third leg, frames 150..169: fire on multiples of the rank interval, stepping by that
        // same interval so the leg still covers the full path.
        if (PhaseFrame < Slash6 && PhaseFrame % _interval == 0)
        {
            SlashRainFire();
            Step45To6(_interval);
        }
    }

    /// <summary>
    /// Fires two pellets in fixed directions from the spawner
    /// </summary>
    private void SlashFireTwo()
    {
        World.Pellets.AddSingle(_spawnerLeft, _spawnerTop, 32, _speed, PelletMotion.Regular);
        // Angle 96 mirrors 32 about 64.
        World.Pellets.AddSingle(_spawnerLeft, _spawnerTop, 96, _speed, PelletMotion.Regular);
    }

    private void SlashFireAimed() =>
        World.Pellets.AddGroup(_spawnerLeft, _spawnerTop, PelletGroup.OneAimed, _speed);

    /// <summary>
    /// Shared body of the two linear slashes. It follows the same legs as the slash rain but at a
    /// fixed cadence: every 3rd frame, then every frame, then every 2nd frame. The fire callback
    /// chooses the shot.
    /// </summary>
    private void SlashLinear(Action fire)
    {
        SlashAnimate();
        if (PhaseFrame < Slash2) return;

        // Frames 102..138 give 13 shots; the spawner reaches (423, 226) and is then snapped to
        // (432, 232).
        if (PhaseFrame < Slash4 && PhaseFrame % 3 == 0)
        {
            fire();
            Step2To4(3);
        }

        if (PhaseFrame == Slash4)
        {
            _spawnerLeft = Slash4CornerX;
            _spawnerTop = Slash4CornerY;
        }

        if (PhaseFrame < Slash4) return;

        if (PhaseFrame < Slash45)
        {
            fire();
            Step4To45(1);
        }

        if (PhaseFrame == Slash45)
        {
            _spawnerLeft = Slash5CornerX;
            _spawnerTop = Slash5CornerY;
        }

        if (PhaseFrame < Slash45) return;
        // The third leg fires on the even frames 150..168, ten shots in all.
        if (PhaseFrame >= Slash6 || PhaseFrame % 2 != 0) return;
        fire();
        Step45To6(2);
    }

    private void PatternSlashTriangular()
    {
        if (PhaseFrame == 10)
        {
            SlashBegin(FeAim);
            // Rank speeds of 32, 48, 64 or 72.
            _speed = ByRank(Sp(2f), Sp(3f), Sp(4f), Sp(4.5f));
        }

        SlashLinear(SlashFireTwo);
    }

    private void PatternSlashAimed()
    {
        if (PhaseFrame == 10)
        {
            SlashBegin(FeAim);
            // Rank speeds of 64, 80, 88 or 96.
            _speed = ByRank(Sp(4f), Sp(5f), Sp(5.5f), Sp(6f));
        }

        SlashLinear(SlashFireAimed);
    }

    private void PatternLasersAndThreeSpread()
    {
        var world = World;

        if (PhaseFrame == 10) FaceExpressionSet(FeAim);
        if (PhaseFrame < Slash2) return;

        if (PhaseFrame == Slash2)
        {
            _rightToLeft = Irand() % 2 != 0;
            // Here _interval is the x spacing in pixels between laser targets, not a frame count.
            _interval = ByRank(128, 96, 80, 64);
        }

        if (PhaseFrame % 10 == 0)
        {
            // Laser n, counted from frame 100 in steps of 10 frames, targets (n * spacing, 400),
            // or 640 minus that when sweeping right to left.
            var index = (PhaseFrame - Slash2) / 10;
            int left;

            if (_rightToLeft)
            {
                left = 640 - index * _interval;
            }
            else
            {
                left = index * _interval;
            }

            // The laser slot is PhaseFrame / 10, so the first laser uses slot 10, and a spacing of
            // 64 reaches slot 20. The speed Sp(8.5f) / 2 is 68.
            world.Lasers[PhaseFrame / 10].Spawn(SwordCenterX, SwordCenterY, left, 400, Sp(8.5f) / 2, 7, 30, 5);
            world.Sound.PlaySe(6);
            // The sweep ends on the laser that reaches the far edge. A spacing of 128 ends at
            // index 5, frame 150; a spacing of 96 overshoots to 672 at frame 170.
            if (_rightToLeft ? left <= 0 : left >= 640)
            {
                PhaseFrame = 0;
            }

            // The spread still fires on the ending frame, because it comes after the end check.
            world.Pellets.AddGroup(SwordCenterX, SwordCenterY, PelletGroup.ThreeSpreadWideAimed, Sp(4.5f));
        }
    }

    private void PatternSemicircleRain()
    {
        var world = World;

        if (PhaseFrame == 10) FaceExpressionSet(FeAim);
        if (PhaseFrame < Slash2) return;

        // Frames divisible by 20 fire ten gravity pellets at angles 0, 244 and onward down to 148,
        // stepping by -12. Frames 10 past those fire the same fan with the other motion and an
        // extra argument of Sp(3f) = 48.
        if (PhaseFrame % 20 == 0)
        {
            var i = 0;
            var theta = 0;
            while (i < 10)
            {
                RainFire(LeftSleeveLeft, LeftSleeveTop, theta, Sp(2f));
                i++;
                theta = (theta - 12) & 0xFF;
            }

            world.Sound.PlaySe(7);
        }
        else if (PhaseFrame % 20 == 10)
        {
            var i = 0;
            var theta = 0;
            while (i < 10)
            {
                world.Pellets.AddSingle(LeftSleeveLeft, LeftSleeveTop, theta, Sp(2f),
                    PelletMotion.FallStraightFromTopThenRegular, Sp(3f));
                i++;
                theta = (theta - 12) & 0xFF;
            }

            world.Sound.PlaySe(7);
        }

        // Ends at frame 300. The fans start at frame 100, and since 100 % 20 = 0 the first fan is
        // the gravity one.
        if (PhaseFrame >= 300) PhaseFrame = 0;
    }

    #endregion

    #region Hash functions

    public override void Hash(ref StateHasher h)
    {
        // Fields are fed in a fixed order: the base fields first, then this boss's counters, face,
        // diamonds, snakes, row, spray, ray and slash spawner. Reordering them changes every hash.
        h.Add(Phase); h.Add(PhaseFrame); h.Add(InvincibilityFrame); h.Add(Hp); h.Add(Invincible);
        h.Add(PatternCur);
        h.Add(_entranceFrame); h.Add(_patternPrev); h.Add(_patternsDone);
        h.Add(_interval); h.Add(_speed);
        h.Add(FaceDirection); h.Add(FaceExpression); h.Add(FaceDirectionCanChange);
        h.Add(SlashImage); for (var i = 0; i < 4; i++) { h.Add(DiamondLeft[i]); h.Add(DiamondTop[i]); }
        h.Add(DiamondsActive);
        h.Add(_velBlX); h.Add(_velBlY); h.Add(_velTlX); h.Add(_velTlY);
        h.Add(_diamondsAtEdgesFrame); h.Add(_cupAngle);
        TwoSnakes.Hash(ref h);
        FourSnakes.Hash(ref h);
        h.Add(RowLeft); h.Add(RowTop); h.Add(RowActive);
        h.Add(_rowDir); h.Add(_rowSpeed); h.Add(_rowVelX); h.Add(_rowVelY);
        h.Add(_sprayOffset); h.Add(_sprayDelta); h.Add(_sprayCount);
        h.Add(RayEndX); h.Add(RayEndY); h.Add(RayActive);
        h.Add(_spawnerLeft); h.Add(_spawnerTop); h.Add(_rightToLeft);
    }

    #endregion

    #region Scrolling background timing dependent

    /// <summary>Scroll speed knots: the vsync line and the speed there; NaN takes the searched
    /// gap. Speeds between knots are interpolated.</summary>
    private static readonly (int V, double S)[] ScrollKnots =
    [
        (24, 32.0),
        (31, 31.4),
        (36, 29.6),
        (41, 28.4),
        (46, 26.8),
        (51, 25.6),
        (56, 24.4),
        (61, 23.2),
        (66, 22.0),
        (71, 20.8),
        (76, 19.8),
        (81, 19.0),
        (86, 18.0),
        (91, 17.0),
        (96, 16.2),
        (101, 15.4),
        (106, 14.8),
        (111, 14.0),
        (116, 13.6),
        (140, 12.5),
        (170, 11.0),
        (200, double.NaN),
        (209, 5.0),
        (218, 5.0),
        (224, 4.0),
        (242, 4.0),
        (248, 3.3),
        (254, 3.0),
        (278, 3.0),
        (284, 2.0),
        (326, 2.0),
        (332, 1.2),
        (338, 1.0),
        (ScrollLastVsync, 1.0),
    ];

    /// <summary>
    /// Static initializers run in text order, so ScrollKnots must stay above this line and
    /// ScrollTicks and EntranceTotal below it.
    /// </summary>
    private static readonly int[] ScrollLines = BuildScrollLines();

    /// <summary>The scroll's line count.</summary>
    private static readonly int ScrollTicks = ScrollLines.Length;

    /// <summary>The whole entrance in ticks.</summary>
    public static readonly int EntranceTotal = ScrollTicks
        + WaitTicks + GrzLoadTicks
        + ShakeBelowTicks + PanTicks + ShakeTicks + WaitSealTicks + SealDrawTicks + SealFadeTicks;

    /// <summary>
    /// Builds the scroll line of every entrance tick: searches the gap speed whose total
    /// distance lands closest to a whole number of screens, spreads the remaining error over
    /// the later lines one unit each, then accumulates the speeds.
    /// </summary>
    private static int[] BuildScrollLines()
    {
        // The table covers 408 ticks (422 - 14). Gap speeds from 3.0 to 9.0 are tried in steps of
        // 0.05, and the strict less-than keeps the first of any equally good gaps.
        int length = ScrollLastVsync - EntranceOriginVsync, bestE = int.MaxValue;
        var best = 0.0;
        for (var g = 3.0; g <= 9.0; g += 0.05)
        {
            var e = Delta(Speeds(length, g));
            if (Math.Abs(e) < Math.Abs(bestE)) { bestE = e; best = g; }
        }

        // The correction walks forward from index 158, one line at a time, moving each speed one
        // unit against the error until the error is 0. For example, an error of 3 takes 1 off
        // indices 158, 159 and 160.
        var speeds = Speeds(length, best);
        for (var i = ScrollGapFirst - EntranceOriginVsync; bestE != 0 && i < length; bestE -= Math.Sign(bestE), i++)
        {
            speeds[i] += Math.Sign(bestE) * -1;
        }

        var lines = new int[length];
        var acc = 0;

        for (var i = 0; i < length; i++)
        {
            // Each line is the distance covered before its own speed is added, wrapped into
            // 0..399, so the first line is 0. Once the error is gone, the sum of all speeds is a
            // multiple of 400.
            lines[i] = ((acc % 400) + 400) % 400;
            acc += speeds[i];
        }

        return lines;
    }

    private static int Delta(int[] speeds)
    {
        var total = 0;
        foreach (var s in speeds) total += s;
        // Turns the total into the nearest signed remainder: 1203 gives 3, 1390 gives 390 - 400 =
        // -10, and 200 stays positive.
        var remainder = total % 400;
        return remainder > 200
            ? remainder - 400
            : remainder;
    }

    /// <summary>
    /// The whole-pixel speed of each line, carrying the fractional part forward.
    /// </summary>
    private static int[] Speeds(int length, double gap)
    {
        var speeds = new int[length];
        var sum = 0.0;
        for (var i = 0; i < length; i++)
        {
            // Line i plays at vsync 15 + i, and lines before vsync 24 do not move.
            int vsync = 15 + i;
            double sp = vsync < ScrollFirstVsync ? 0 : SpeedAt(vsync, gap);
            sum += sp;
            // Whole pixels go to the line and the fraction carries forward; for example, two lines
            // of 2.5 give 2 and then 3.
            int rounded = (int)sum;
            speeds[i] = rounded;
            sum -= rounded;
        }

        return speeds;
    }

    private static double SpeedAt(int vsync, double gap)
    {
        // Finds the first knot at or past vsync, starting from the second knot, and interpolates
        // from the knot before it. The NaN knot at 200 takes the gap value, so with a gap of 5.0,
        // vsync 185 gives 11 + (5 - 11) * 15 / 30 = 8.
        for (var j = 1; j < ScrollKnots.Length; j++)
        {
            var knot = ScrollKnots[j];
            if (vsync <= knot.V)
            {
                var prev = ScrollKnots[j - 1];

                var s0 = double.IsNaN(prev.S) ? gap : prev.S;
                var s1 = double.IsNaN(knot.S) ? gap : knot.S;
                return s0 + (s1 - s0) * (vsync - prev.V) / (double)(knot.V - prev.V);
            }
        }

        // Past the last knot the speed is 1, the same as that knot's value.
        return 1;
    }
    #endregion
}
