/*
 * Runs one boss fight as a frame-by-frame state machine over five eye objects. Update advances the
 * missiles, then runs the handler for the current Phase. Even phases 2 to 10 swap which eyes are
 * open over 70 frames, and odd phases run an attack until an HP threshold or a repeat count is
 * reached. Phases 11, 12 and 13 build, lift, spin and slam a pentagram, and each slam returns to
 * phase 10 to start that cycle again. PhaseFrame, _subphase, the missile angles and the pentagram
 * corner arrays are shared across handlers, so transitions must reset the fields the next handler
 * reads. Lines reports the segments to draw from that same state, and Hash folds all of it.
 */
using Th01.Core.Audio;

namespace Th01.Core.Game;

/// <summary>
/// The five-eyed final boss, dispatched over a 0..13 phase index: eye lasers, pellet
/// spreads, missile pairs, and a pentagram that contracts, spins and slams.
/// </summary>
public sealed class YuugenMagan : Boss
{
    /// <summary>
    /// Width and Height report these sizes, and the Eye helpers put the center at half of them
    /// (+32, +24).
    /// </summary>
    public const int EyeW = 64, EyeH = 48;
    /// <summary>
    /// Hp starts at 16, and HitScore is passed to HitCommon whenever any eye is hit.
    /// </summary>
    public const int HpTotal = 16, HitScore = 5000;
    // Eye image constants.
    public const int CHidden = 0, CClosed = 1, CHalfOpen = 2, CDown = 3,
                     CLeft = 4, CRight = 5, CAhead = 6;
    // Eye flags.
    public const int EfNone = 0, EfWest = 1, EfEast = 2, EfSouthWest = 4,
                     EfSouthEast = 8, EfNorth = 16, EfReset = 32;
    /// <summary>
    /// This is 1|2|4|8|16, so Flagged(EfAll) yields every eye.
    /// </summary>
    private const int EfAll = 31;               // all five eyes
    // Phase-ending HP thresholds.
    private const int HpPhase1End = 15, HpPhase3End = 12, HpPhase5End = 10, HpPhase7End = 8,
                      HpPhase9End = 2, HpPhase13End = 0;
    /// <summary>
    /// Toggle finishes its images at frame 60, and the swap phases wait until PhaseFrame reaches 70
    /// before advancing.
    /// </summary>
    private const int EyeOpeningFrames = 60, EyeToggleFrames = 70;
    private const int PreparedFrames = 100, TimeoutFrames = 200;
    /// <summary>
    /// These are the PhaseFrame marks of the phase 0 schedule: lateral eyes open from 100 to 160,
    /// south from 120 to 180, north from 140 to 200, then all close from 240 to 280.
    /// </summary>
    private const int LateralOpening = 100, SouthOpening = 120, NorthOpening = 140;
    private const int LateralOpen = 160, SouthOpen = 180, NorthOpen = 200;
    private const int Closing = 240, Closed = 260, Hidden = 280;
    /// <summary>
    /// A lateral laser hurts from frame 161 to 299 and a south laser from 181 to 319. The north
    /// laser has no end mark and lasts until the phase changes after 330.
    /// </summary>
    private const int LateralLaserDone = 300, SouthLaserDone = 320, NorthLaserDone = 330;
    /// <summary>
    /// The pentagram moves or spins once every 4 frames. Five corners 51 angle units apart cover
    /// 255 of the 256-unit circle.
    /// </summary>
    private const int PentagramInterval = 4, PentagramPoints = 5;
    private const int PentagramRadiusFinal = 64, PentagramAngleInitial = 192;
    /// <summary>
    /// The contraction in phase 11 ends once _distance exceeds this.
    /// </summary>
    private const int ShrinkDistance = 160, ShrinkTargetCenterY = 232;
    private const int PentagramRegularCenterY = 189;
    /// <summary>
    /// These divisors scale the contraction distance per eye in ShrinkPoint. For example, North
    /// moves down d/2 and the lateral eyes move down d/3.
    /// </summary>
    private const int DivNorthY = 2, DivLateralY = 3, DivSouthY = 2, DivSouthX = 3;
    /// <summary>
    /// These name the PentPhase values: 1, 3 and 5 spin clockwise, 2 and 4 spin counter-clockwise,
    /// 6 and 9 slam, and 8 grows. UpdatePhase13 compares against the literal numbers.
    /// </summary>
    private const int PapPrepare1 = 0, PapSpinCw1 = 1, PapSpinCcw1 = 2;
    private const int PapSpinCw2 = 3, PapSpinCcw2 = 4, PapSpinCw3 = 5;
    private const int PapSlam1 = 6, PapPrepare2 = 7, PapGrow = 8, PapSlam2 = 9;
    /// <summary>
    /// Missile pairs fire on one frame in every 8.
    /// </summary>
    private const int MissileInterval = 8;
    /// <summary>
    /// This offset from an eye's top-left is both the missile spawn point and the origin for its
    /// aim.
    /// </summary>
    private const int MissileOffsetLeft = 28, MissileOffsetTop = 28;
    /// <summary>
    /// A sweeping laser's end moves 16 px every 4 frames.
    /// </summary>
    private const int LaserVelocityStep = 16, LaserInterval = 4;

    /// <summary>
    /// The eyes are placed in the constructor and start with their hitboxes inactive.
    /// </summary>
    public readonly Eye West = new(), East = new(), SouthWest = new(),
                        SouthEast = new(), North = new();

    /// <summary>
    /// The order West, East, SouthWest, SouthEast, North must match flag bits 1, 2, 4, 8 and 16,
    /// because Flagged maps bit i to index i.
    /// </summary>
    private readonly Eye[] _byFlag;   // index maps bit position in 0x1F
    /// <summary>
    /// Its meaning depends on the phase: the pellet pattern period in phase 1, the firing period in
    /// phase 5, and the corner-pellet period in phase 13.
    /// </summary>
    private int _patternInterval;
    /// <summary>
    /// In phases 3 and 7, _subphase encodes group*4+step. In phase 9 it encodes iteration*2+state,
    /// and in phase 11 it runs from 0 to 3.
    /// </summary>
    private int _subphase, _missilePairs, _subphaseFrame;
    private int _xEdgeOffset, _distance, _targetLeft, _afterHitFrame, _iterations;
    /// <summary>
    /// _eyesOpen is a one-bit mask that selects the open eye in phase 13.
    /// </summary>
    private int _eyesOpen, _angleSw, _angleSe, _pelletAngle;

    // Pentagram state.
    public int PentPhase, PentAngle, PentRadius, PentCenterX, PentCenterY;
    /// <summary>
    /// PentCorners fills these corners, and the end of phase 11 also writes them.
    /// </summary>
    public readonly int[] PentX = new int[PentagramPoints];
    public readonly int[] PentY = new int[PentagramPoints];
    /// <summary>
    /// PentAim sets this per-step velocity, which PentSlam adds every 4 frames.
    /// </summary>
    private int _pentVelX, _pentVelY;
    private bool _defeated;

    public override IReadOnlyList<int> FlashColors { get; } = [1, 11];

    /// <summary>
    /// The eyes are symmetric about x 320: the West and East centers are at 96 and 544, the
    /// SouthWest and SouthEast centers at 224 and 416, and North at 320.
    /// </summary>
    public YuugenMagan(GameWorld w) : base(w)
    {
        Hp = HpTotal;
        // This is the phase 1 pellet period, from 350 frames on Easy down to 130 on Lunatic. Phase
        // 0 sets it again when it ends.
        _patternInterval = ByRank(350, 300, 200, 130);
        West.Left = 64; West.Top = 128; East.Left = 512; East.Top = 128;
        SouthWest.Left = 192; SouthWest.Top = 176; SouthEast.Left = 384; SouthEast.Top = 176;
        North.Left = 288; North.Top = 64;
        // This order must match the Ef bit positions used by Flagged.
        _byFlag = [West, East, SouthWest, SouthEast, North];
    }

    public override int Width => EyeW;
    public override int Height => EyeH;
    public override bool Defeated => _defeated;
    public override bool HasEntrance => false;
    public override bool RunsAtLifeStart => false;
    /// <summary>
    /// The orb center is Top+16. The larger of its distance from the top (+1) and from y 400 is
    /// divided by DefeatLineDistance, and then 15 whitein intervals are added.
    /// </summary>
    public override int DefeatTicks() => Math.Max(World.Orb.Top + 16 + 1, 400 - (World.Orb.Top + 16)) / DefeatLineDistance + 15 * DefeatWhiteinInterval;

    public IReadOnlyList<Eye> Eyes => _byFlag;
    public int EyesOpen => _eyesOpen;
    public int Subphase => _subphase;

    public override bool EntranceFrame() => true;

    // ----- helpers -----
    private int ByRank(int easy, int normal, int hard, int lunatic) => World.Rank switch
    {
        Rank.Easy => easy, Rank.Normal => normal, Rank.Hard => hard, Rank.Lunatic => lunatic, _ => normal,
    };

    /// <summary>
    /// These treat the player as 32 px tall: the bottom is Top+32 and the center is Top+16.
    /// </summary>
    private int PlayerBottom => Player.Top + 32;
    private int PlayerCenterY => Player.Top + 16;

    /// <summary>
    /// This yields the eyes for the set bits among the lowest five, in array order. Higher bits are
    /// ignored, so EfReset (32) selects nothing. For example, flags 6 yields East, then SouthWest.
    /// </summary>
    private IEnumerable<Eye> Flagged(int flags)
    {
        for (int i = 0; i < 5; i++) if ((flags & 1 << i) != 0) yield return _byFlag[i];
    }
    private void SetImage(int flags, int cel) { foreach (var e in Flagged(flags)) e.Image = cel; }
    /// <summary>
    /// Clearing HitboxInactive lets EyeHit count this eye again.
    /// </summary>
    private void Activate(int flags) { foreach (var e in Flagged(flags)) e.HitboxInactive = false; }
    private void Deactivate(int flags) { foreach (var e in Flagged(flags)) e.HitboxInactive = true; }

    /// <summary>
    /// The eye center is compared with the player's Left edge, not the player's center. For
    /// example, West's center is 96, so a player Left of 40 gives 56 &gt; 32 and the eye looks
    /// left.
    /// </summary>
    private void Track(Eye e)
    {
        int px = World.Player.Left;
        // Within 32 px of the eye center the eye looks down (3); further out it looks left (4) or
        // right (5).
        if (e.CenterX - px > 32) e.Image = CLeft;
        else if (px - e.CenterX > 32) e.Image = CRight;
        else e.Image = CDown;
    }
    private void TrackFlagged(int flags) { foreach (var e in Flagged(flags)) Track(e); }

    /// <summary>
    /// The spawn point is shifted 4 px left and up from the iris center, which is Top+32.
    /// </summary>
    private void FireFromIris(Eye e, PelletGroup g, int speedSp) =>
        World.Pellets.AddGroup(e.CenterX - 4, e.IrisCenterY - 4, g, speedSp);
    /// <summary>
    /// This is the same as FireFromIris, but from the pupil bottom at Top+36.
    /// </summary>
    private void FireFromBottom(Eye e, PelletGroup g, int speedSp) =>
        World.Pellets.AddGroup(e.CenterX - 4, e.PupilBottom - 4, g, speedSp);
    /// <summary>Mirrored aims use 128 - angle.</summary>
    private void FireSingleFromBottom(Eye e, bool mirror, int angle, int speedSp,
                                      PelletMotion motion = PelletMotion.Regular,
                                      int motionSpeed = 0) =>
        World.Pellets.AddSingle(e.CenterX - 4, e.PupilBottom - 4,
                                 mirror ? 128 - angle : angle, speedSp, motion, motionSpeed);

    /// <summary>
    /// The counter is incremented before the test, so the first call turns 0 into 1. Eyes being
    /// opened gain hitboxes at frame 20, while closing eyes stay hittable until frame 40, so for 20
    /// frames both sets can be hit. Passing 0 as close affects no eye.
    /// </summary>
    private void Toggle(int close, int open, ref int frame)
    {
        frame++;
        if (frame == 20) { SetImage(close, CHalfOpen); SetImage(open, CClosed); Activate(open); }
        else if (frame == 40) { SetImage(close, CClosed); SetImage(open, CHalfOpen); Deactivate(close); }
        else if (frame == EyeOpeningFrames) { SetImage(close, CHidden); SetImage(open, CAhead); }
    }

    /// <summary>
    /// The test uses the orb's previous position against a box from Left-12 to Left+44 and Top-12
    /// to Top+24. For an eye at Left 64, any orb PrevLeft from 52 to 108 can hit.
    /// </summary>
    private bool EyeHit(Eye e) =>
        !e.HitboxInactive && e.Image != CHidden &&
        e.Left - 12 <= World.Orb.PrevLeft && e.Left + 44 >= World.Orb.PrevLeft &&
        e.Top - 12 <= World.Orb.PrevTop && !(e.Top + 24 < World.Orb.PrevTop);

    private void HitUpdate()
    {
        // Any number of eyes hit in one frame becomes one flag passed to HitCommon.
        HitCommon(_byFlag.Any(EyeHit), HitScore);
    }

    /// <summary>
    /// Only the segment's end point is tested. It counts when its x is strictly inside the player's
    /// 32 px span and its y is below the player's center, unless the player is invincible.
    /// </summary>
    private void LineHit(int right, int bottom)
    {
        var w = World;
        if (right > w.Player.Left && right < w.Player.Left + 32 && bottom > PlayerCenterY &&
            !w.PlayerInvincible)
            w.PlayerIsHit = true;
    }

    // ----- pentagram -----
    private void PentCorners(int angle)
    {
        // Each corner is polar around the center. The + binds before the &, so the angle wraps as
        // (angle+51) mod 256.
        for (int i = 0; i < 5; i++)
        {
            PentX[i] = AngleMath.PolarX(PentCenterX, PentRadius, angle);
            PentY[i] = AngleMath.PolarY(PentCenterY, PentRadius, angle);
            angle = angle + 51 & 0xFF;
        }
    }
    private void PentPutAndHitTest()
    {
        // Corners 2, 4, 1, 3 and 0 are the end points of the five star segments in the order Lines
        // draws them (0→2, 2→4, and so on).
        LineHit(PentX[2], PentY[2]); LineHit(PentX[4], PentY[4]); LineHit(PentX[1], PentY[1]);
        LineHit(PentX[3], PentY[3]); LineHit(PentX[0], PentY[0]);
    }
    /// <summary>
    /// Masking lets PentAngle drift outside 0..255 between calls.
    /// </summary>
    private void PentRegularUpdate(int angle) { PentCorners(angle & 0xFF); PentPutAndHitTest(); }
    private void PentSpin(bool clockwise)
    {
        // Spin speed grows with time: 2 units per step for frames 0 to 63, 3 for 64 to 127, and so
        // on. Frame 130 gives 4.
        int step = PhaseFrame / 64 + 2;
        PentAngle += clockwise ? step : -step;
    }
    private void PentAim()
    {
        // Iatan2 takes dy before dx. The target is the player's Left and bottom, and the resulting
        // step is 4 px long.
        int a = AngleMath.Iatan2(PlayerBottom - PentCenterY, World.Player.Left - PentCenterX);
        _pentVelX = AngleMath.PolarX(0, 4, a);
        _pentVelY = AngleMath.PolarY(0, 4, a);
    }

    /// <summary>
    /// Each eye's point moves toward the middle and downward by a scaled d. For example, at d 160
    /// West moves from (92, 156) to (252, 209).
    /// </summary>
    private (int X, int Y) ShrinkPoint(int eyeFlag, int d) => eyeFlag switch
    {
        EfWest => (West.OffcenterX + d, West.IrisTop + d / DivLateralY),
        EfEast => (East.OffcenterX - d, East.IrisTop + d / DivLateralY),
        EfSouthWest => (SouthWest.OffcenterX + d / DivSouthX, SouthWest.IrisTop + d / DivSouthY),
        EfSouthEast => (SouthEast.OffcenterX - d / DivSouthX, SouthEast.IrisTop + d / DivSouthY),
        _ => (North.OffcenterX, North.IrisTop + d / DivNorthY),
    };
    /// <summary>
    /// The order North, SouthWest, East, West, SouthEast traces a star across the eye layout. Lines
    /// uses the same ring order.
    /// </summary>
    private (int X, int Y)[] ShrinkPoints(int d) => [ShrinkPoint(EfNorth, d),
        ShrinkPoint(EfSouthWest, d), ShrinkPoint(EfEast, d), ShrinkPoint(EfWest, d), ShrinkPoint(EfSouthEast, d)];
    private void PentagramBetweenEyes()
    {
        // Each call tests the end point of one ring segment: North→SouthWest ends at SouthWest,
        // and so on around to North.
        void L(Eye e) => LineHit(e.OffcenterX, e.IrisTop);
        L(SouthWest); L(East); L(West); L(SouthEast); L(North);
    }

    // ----- state 0 -----
    private void Phase0Lasers()
    {
        // The Left edge must lie between x-24 and x-8 (24-32). That covers the cases where the 32
        // px player overlaps the laser column at x.
        bool Hit(Eye e, int playerW) => World.Player.Left > e.OffcenterX - 24 &&
                                        World.Player.Left < e.OffcenterX + 24 - playerW;
        // These windows match the ones Lines uses to draw the vertical lasers.
        if (PhaseFrame > LateralOpen)
        {
            if (PhaseFrame < LateralLaserDone && (Hit(West, 32) || Hit(East, 32)))
                World.PlayerIsHit = true;
            if (PhaseFrame > SouthOpen)
            {
                if (PhaseFrame < SouthLaserDone && (Hit(SouthWest, 32) || Hit(SouthEast, 32)))
                    World.PlayerIsHit = true;
                if (PhaseFrame > NorthOpen && Hit(North, 32))
                    World.PlayerIsHit = true;
            }
        }
        // This clears the flag whenever the player is invincible, after all the tests above.
        if (World.PlayerInvincible) World.PlayerIsHit = false;
    }

    /// <summary>
    /// An eye's image depends on frames elapsed since its first opening frame. The function is only
    /// called on marked frames. At 140, for example, the lateral eyes are 40 frames in and show
    /// ahead, the south eyes 20 in and half-open, and North 0 in and closed. At 160 the lateral
    /// eyes turn to looking down.
    /// </summary>
    private void Phase0OpenEyes(int frame)
    {
        void Open(Eye e, int first) =>
            e.Image = frame - first < 20 ? CClosed : frame - first < 40 ? CHalfOpen : frame - first < 60 ? CAhead : CDown;
        if (frame >= LateralOpening && frame <= LateralOpen)        { Open(West, LateralOpening); Open(East, LateralOpening); }
        if (frame >= SouthOpening && frame <= SouthOpen)  { Open(SouthWest, SouthOpening); Open(SouthEast, SouthOpening); }
        if (frame >= NorthOpening && frame <= NorthOpen)                 { Open(North, NorthOpening); }
    }
    /// <summary>
    /// The images go half-open at 240, closed at 260, and hidden at 280.
    /// </summary>
    private void Phase0CloseEyes(int frame) =>
        SetImage(EfAll, frame == Closing ? CHalfOpen : frame == Closed ? CClosed : CHidden);
    private void Phase0Fire(Eye e) =>
        FireFromIris(e, PelletGroup.FiveSpreadWideAimed, 54);

    private void UpdatePhase0()
    {
        PhaseFrame++;
        Phase0Lasers();
        switch (PhaseFrame)
        {
            // Each eye pair's hitboxes turn on when it starts opening.
            case PreparedFrames: Phase0OpenEyes(LateralOpening); Activate(EfWest | EfEast); break;
            case SouthOpening: Phase0OpenEyes(SouthOpening); Activate(EfSouthWest | EfSouthEast); break;
            case NorthOpening: Phase0OpenEyes(NorthOpening); Activate(EfNorth); break;
            case LateralOpen: case SouthOpen: case NorthOpen: Phase0OpenEyes(PhaseFrame); break;
            case Closing:
                // Hitboxes go off as the eyes close. Only Hard fires here, from three eyes;
                // Lunatic fires from all five at frame 260.
                Phase0CloseEyes(Closing); Deactivate(EfAll);
                if (World.Rank == Rank.Hard) { Phase0Fire(North); Phase0Fire(SouthEast); Phase0Fire(SouthWest); }
                break;
            case Closed:
                Phase0CloseEyes(Closed);
                if (World.Rank == Rank.Lunatic) { Phase0Fire(North); Phase0Fire(SouthEast); Phase0Fire(SouthWest);
                                                   Phase0Fire(West); Phase0Fire(East); }
                break;
            case Hidden: Phase0CloseEyes(Hidden); break;
            // The lateral eyes reappear closed at 300, then half-open and hittable at 320.
            case LateralLaserDone: West.Image = CClosed; East.Image = CClosed; break;
            case SouthLaserDone: West.Image = CHalfOpen; East.Image = CHalfOpen; Activate(EfWest | EfEast); break;
            default:
                // After frame 330, phase 1 starts with the boss vulnerable and the lateral eyes
                // visible.
                if (PhaseFrame > NorthLaserDone)
                {
                    Phase = 1; Invincible = false; PhaseFrame = 0;
                    West.Image = CLeft; East.Image = CDown;
                    _patternInterval = ByRank(350, 300, 200, 130);
                }
                break;
        }
    }

    // ----- state 1 -----
    private void FrameCommon() { PhaseFrame++; InvincibilityFrame++; }
    /// <summary>
    /// Callers reset their own subphase fields after this call.
    /// </summary>
    private void Next(int phase) { Phase = phase; PhaseFrame = 0; InvincibilityFrame = 0; }

    /// <summary>
    /// Within each period, aimed five-spreads fire at t = 10, 25, 40, 60 and 80 with rising speed,
    /// and a 16-way spread fires at t = 110. Nothing fires at t = 0.
    /// </summary>
    private void FromLateralPellets()
    {
        int t = PhaseFrame % _patternInterval;
        (PelletGroup G, int Speed)? m = t switch
        {
            110 => (PelletGroup.SixteenSpreadEveryOtherMedium, 68),
            80 => (PelletGroup.FiveSpreadWideAimed, 50),
            60 => (PelletGroup.FiveSpreadWideAimed, 44),
            40 => (PelletGroup.FiveSpreadWideAimed, 32),
            25 => (PelletGroup.FiveSpreadWideAimed, 28),
            10 => (PelletGroup.FiveSpreadWideAimed, 24),
            _ => null,
        };
        // Both lateral eyes fire the same group and speed.
        if (m is (var g, var s)) { FireFromBottom(West, g, s); FireFromBottom(East, g, s); }
    }

    // ----- states 3 / 7 : missile pairs -----
    private int MissileAngle(Eye e, int targetX) =>
        AngleMath.Iatan2(PlayerBottom - e.Top - MissileOffsetTop, targetX - e.Left - MissileOffsetLeft);

    /// <summary>
    /// The 8 px polar step is multiplied by 16 by the shift before it is passed to Missiles.Add.
    /// </summary>
    private void FireMissilePair()
    {
        void One(Eye e, int angle)
        {
            int dx = AngleMath.PolarX(0, 8, angle), dy = AngleMath.PolarY(0, 8, angle);
            World.Missiles.Add(e.Left + MissileOffsetLeft, e.Top + MissileOffsetTop, dx << 4, dy << 4);
        }
        One(SouthWest, _angleSw); One(SouthEast, _angleSe);
    }

    /// <summary>True if sub equals n * 4 + step for some n below vmax (at most 3).</summary>
    private static bool SubIs(int sub, int step, int vmax)
    {
        // For example, vmax 2 with step 1 matches only 1 and 5, while vmax 3 matches 1, 5 and 9.
        for (int n = 0; n < 3; n++)
            if (vmax >= n + 1 && sub == n * 4 + step) return true;
        return false;
    }

    /// <summary>
    /// Each pattern has a randomly chosen group n and steps n*4+1 (aimed burst), n*4+2 (sweep) and
    /// n*4+3 (second sweep), then returns to 0. PhaseFrame is reset to 0 so the next burst starts
    /// at frame 100 again.
    /// </summary>
    private void MissilePairs(int vmax, bool clock)
    {
        TrackFlagged(EfSouthWest | EfSouthEast);
        // Only the idle steps 0 and 4 close the south eyes after frame 90.
        if (PhaseFrame >= 90 && SubIs(_subphase, 0, 2)) SetImage(EfSouthWest | EfSouthEast, CClosed);
        if (PhaseFrame == PreparedFrames || SubIs(_subphase, 1, vmax))
        {
            if (vmax >= 1 && _subphase == 0)
            {
                // With % and * binding before +, vmax 3 gives 1, 5 or 9. The target point sits 8
                // px left of the player.
                _subphase = World.Rng.Next() % vmax * 4 + 1;
                _targetLeft = World.Player.Left - 8;
                _angleSw = MissileAngle(SouthWest, _targetLeft);
                _angleSe = MissileAngle(SouthEast, _targetLeft);
                // The two aims are spread 16 units outward from the target direction.
                _angleSw = _angleSw - 16 & 0xFF; _angleSe = _angleSe + 16 & 0xFF;
            }
            // Pairs fire on multiples of 8 up to and including frame 200, which then moves to the
            // sweep step.
            if (PhaseFrame % MissileInterval == 0) FireMissilePair();
            if (PhaseFrame == TimeoutFrames) { _subphase++; _missilePairs = 0; }
        }
        // The counter is incremented before the > 10 test, so each sweep fires 11 pairs on frames
        // ≡1 mod 8.
        if (SubIs(_subphase, 2, vmax))
        {
            if (PhaseFrame % MissileInterval == 1)
            {
                _missilePairs++;
                if (!clock)
                {
                    // Without clock, each pair spreads 2 more units apart. With clock, group 0
                    // turns both aims by -2 and any other group by +2.
                    _angleSw = _angleSw - 2 & 0xFF; _angleSe = _angleSe + 2 & 0xFF;
                }
                else
                {
                    int inc = _subphase == 2 ? -2 : 2;
                    _angleSw = _angleSw + inc & 0xFF; _angleSe = _angleSe + inc & 0xFF;
                }
                FireMissilePair();
                if (_missilePairs > 10) { _subphase++; _missilePairs = 0; }
            }
        }
        else if (SubIs(_subphase, 3, vmax) && PhaseFrame % MissileInterval == 1)
        {
            _missilePairs++;
            if (!clock)
            {
                // Without clock, group 0 turns SouthWest, group 1 turns SouthEast, and group 2
                // turns both by 2 toward each other.
                if (_subphase == 3) _angleSw = _angleSw + 4 & 0xFF;
                else if (_subphase == 7) _angleSe = _angleSe - 4 & 0xFF;
                else if (_subphase == 11) { _angleSw = _angleSw + 2 & 0xFF; _angleSe = _angleSe - 2 & 0xFF; }
            }
            else
            {
                if (_subphase == 3) { _angleSw += 3; _angleSe += 3; _angleSw &= 0xFF; _angleSe &= 0xFF; }
                else if (_subphase == 7) { _angleSw -= 3; _angleSe -= 3; _angleSw &= 0xFF; _angleSe &= 0xFF; }
            }
            FireMissilePair();
            // A completed pattern counts one iteration toward the phase's exit.
            if (_missilePairs > 10) { _subphase = 0; _missilePairs = 0; PhaseFrame = 0; _iterations++; }
        }
    }

    // ----- state 5 : straight/falling pellets -----
    private void UpdatePhase5()
    {
        // The angle drops by 1 each frame, wrapping 0 to 255.
        FrameCommon(); _subphaseFrame++;
        _pelletAngle = _pelletAngle - 1 & 0xFF;
        TrackFlagged(EfWest | EfEast);
        // Subphase 1 starts at PhaseFrame 100.
        if (PhaseFrame == PreparedFrames && _subphase == 0) { _subphaseFrame = 0; _subphase = 1; }
        if (_subphase == 1)
        {
            if (_subphaseFrame % _patternInterval == 0)
            {
                // West fires at 128-angle and East at angle, so the streams mirror each other.
                FireSingleFromBottom(West, true, _pelletAngle, 64);
                FireSingleFromBottom(East, false, _pelletAngle, 64);
            }
            // This ends once _subphaseFrame reaches 180, then subphase 2 waits 51 frames.
            if (_subphaseFrame / 5 >= 36) { _subphase = 2; PhaseFrame = 0; }
        }
        // Starting at -15 delays the falling volley. C# remainders keep the sign, so negative
        // multiples of the period still give 0 and fire.
        if (_subphase == 2 && PhaseFrame > 50) { _subphaseFrame = -15; _subphase = 3; _pelletAngle = 128; }
        if (_subphase == 3)
        {
            if (_subphaseFrame % _patternInterval == 0)
            {
                FireSingleFromBottom(West, true, _pelletAngle, 64, PelletMotion.FallStraightFromTopThenRegular, 64);
                FireSingleFromBottom(East, false, _pelletAngle, 64, PelletMotion.FallStraightFromTopThenRegular, 64);
            }
            // The falling volley lasts until _subphaseFrame reaches 100, and then a new iteration
            // begins from frame 100.
            if (_subphaseFrame / 5 >= 20) { _subphase = 0; PhaseFrame = 0; _iterations++; _pelletAngle = 0; }
        }
        HitUpdate();
        // The phase exits at HP 10 or after five full iterations.
        if (Hp <= HpPhase5End || _iterations > 4) Next(6);
    }

    // ----- state 9 : laser sweeps -----
    private int LaserSubphase(int iteration, int lsp) => iteration * 2 + lsp;
    /// <summary>
    /// This mirrors the end x across the 640 px width when sweeping right to left.
    /// </summary>
    private int LaserRight(int offset, bool rightToLeft) => rightToLeft ? 0x280 - offset : offset;

    private void LaserHitTest(int offset, bool rightToLeft) =>
        LineHit(LaserRight(offset, rightToLeft), 400);

    /// <summary>
    /// State iteration*2 waits, *2+1 sweeps, and *2+2 is the same as the next iteration's wait.
    /// </summary>
    private void SingleLaser(int iteration, bool rightToLeft)
    {
        if (_subphase == LaserSubphase(iteration, 0))
        {
            _subphase = LaserSubphase(iteration, 1);
            // A finished sweep leaves the offset at 16 (it is reset to 0, then stepped), so the
            // reverse and dual sweeps reset it here.
            if (rightToLeft) _xEdgeOffset = 0;
        }
        if (PhaseFrame % LaserInterval == 1)
        {
            // North faces the laser's current end. Offsets up to 256 put the end left of North
            // going left to right, or right of it when mirrored.
            if (_xEdgeOffset <= 256) North.Image = rightToLeft ? CRight : CLeft;
            else if (_xEdgeOffset >= 384) North.Image = rightToLeft ? CLeft : CRight;
            else North.Image = CDown;
            LaserHitTest(_xEdgeOffset, rightToLeft);
            // The sweep ends after testing offset 592, with an aimed three-spread on Hard and
            // Lunatic.
            if (_xEdgeOffset >= 592)
            {
                _subphase = LaserSubphase(iteration + 1, 0); PhaseFrame = 0; _xEdgeOffset = 0;
                if (World.Rank is Rank.Hard or Rank.Lunatic)
                    FireFromIris(North, PelletGroup.ThreeSpreadNarrowAimed, 3);
            }
            _xEdgeOffset += LaserVelocityStep;
        }
    }

    /// <summary>
    /// The two ends start at x 0 and 640 and close in until offset 288 (x 288 and 352).
    /// </summary>
    private void DualLasers(int iteration)
    {
        if (_subphase == LaserSubphase(iteration, 0))
        {
            _subphase = LaserSubphase(iteration, 1); _xEdgeOffset = 0;
        }
        if (PhaseFrame % LaserInterval == 1)
        {
            North.Image = CAhead;
            LaserHitTest(_xEdgeOffset, false); LaserHitTest(_xEdgeOffset, true);
            if (_xEdgeOffset >= 288)
            {
                // Ending in state 6, LaserSubphase(2,2), is what UpdatePhase9 treats as done.
                _subphase = LaserSubphase(iteration, 2); PhaseFrame = 0; _xEdgeOffset = 0;
                if (World.Rank == Rank.Hard)
                    FireFromIris(North, PelletGroup.ThreeSpreadNarrowAimed, 3);
                if (World.Rank == Rank.Lunatic)
                    FireFromIris(North, PelletGroup.FiveSpreadNarrowAimed, 4);
            }
            _xEdgeOffset += LaserVelocityStep;
        }
    }

    /// <summary>
    /// Each sweep starts 40 frames after PhaseFrame was reset and then continues while its state is
    /// odd.
    /// </summary>
    private bool LaserShouldRun(int iteration) =>
        (PhaseFrame == 40 && _subphase == LaserSubphase(iteration, 0)) ||
        _subphase == LaserSubphase(iteration, 1);

    private void UpdatePhase9()
    {
        FrameCommon();
        // North closes at frame 30 of each wait, before the sweep begins at 40.
        if (PhaseFrame >= 30 && (_subphase == LaserSubphase(0, 0) || _subphase == LaserSubphase(1, 0) || _subphase == LaserSubphase(2, 0)))
            North.Image = CClosed;
        if (LaserShouldRun(0)) SingleLaser(0, false);
        else if (LaserShouldRun(1)) SingleLaser(1, true);
        else if (LaserShouldRun(2)) DualLasers(2);
        HitUpdate();
        // The phase exits at HP 2 or after the dual sweep.
        if (Hp <= HpPhase9End || _subphase == LaserSubphase(2, 2))
        {
            Phase = 10; PhaseFrame = 0; InvincibilityFrame = 0; PentPhase = 0;
        }
    }

    // ----- state 11 : contraction -----
    private void UpdatePhase11()
    {
        FrameCommon();
        TrackFlagged(EfAll);
        // From frame 100 to 140 the static star between the eye irises is hit-tested each frame.
        if (PhaseFrame == 100 || _subphase == 1)
        {
            if (_subphase == 0) { _subphase = 1; _targetLeft = World.Player.Left; }
            PentagramBetweenEyes();
            if (PhaseFrame == 140) { _subphase = 2; _distance = 0; }
        }
        // The star shrinks 8 px of distance every 4 frames and ends at 168. North's point then
        // becomes the pentagram top, for example (316, 176).
        if (_subphase == 2 && PhaseFrame % LaserInterval == 1)
        {
            _distance += 8;
            var pts = ShrinkPoints(_distance);
            for (int i = 0; i < 5; i++) LineHit(pts[(i + 1) % 5].X, pts[(i + 1) % 5].Y);
            if (_distance > ShrinkDistance)
            {
                var p = ShrinkPoint(EfNorth, _distance);
                PentX[0] = p.X; PentY[0] = p.Y; _subphase = 3;
            }
        }
        HitUpdate();
        // Defeat is flagged immediately, but the move to phase 12 waits until the boss is not
        // invincible.
        if (Hp <= 0) _defeated = true;
        if ((Hp <= 0 || _subphase == 3) && !Invincible)
        {
            Next(12);
            _subphase = 0; _eyesOpen = 1;
            // The new pentagram is centered 64 px below that top point, for example at (316, 240),
            // with radius 64.
            PentCenterY = PentY[0] + PentagramRadiusFinal; PentCenterX = PentX[0]; PentRadius = PentagramRadiusFinal;
            PentCorners(0); PentY[1] = PentY[4];
            // This sets the corner-pellet period for phase 13, from 24 frames on Easy to 8 on
            // Lunatic.
            _patternInterval = ByRank(24, 14, 10, 8);
        }
    }

    // ----- state 12 : pentagram rises -----
    private void UpdatePhase12()
    {
        // Toggle drives PhaseFrame here, so InvincibilityFrame serves as the pentagram clock.
        InvincibilityFrame++;
        Toggle(EfEast | EfSouthWest | EfSouthEast | EfNorth, EfWest, ref PhaseFrame);
        if (InvincibilityFrame % 4 == 0)
        {
            // In 70 frames there are 17 steps of 3 px. In the worked case this lifts the center
            // from 240 to 189.
            PentCenterY -= 3; PentRegularUpdate(PentagramAngleInitial);
        }
        if (PhaseFrame >= EyeToggleFrames)
        {
            Next(13); _subphase = 0; _eyesOpen = 1; PentAngle = 0; _afterHitFrame = 0;
        }
    }

    // ----- state 13 : rotating eye set, spinning and slamming pentagram -----
    private bool PentInSlam => PentPhase is 6 or 9;

    /// <summary>
    /// Homing stops once the center reaches 400 minus the threshold: y 300 for the first slam and
    /// 260 for the second. The slam finishes at 420.
    /// </summary>
    private bool PentSlam(int homingThresholdFromBottom)
    {
        if (PhaseFrame % PentagramInterval == 0)
        {
            if (PentCenterY < 400 - homingThresholdFromBottom) PentAim();
            PentCenterY += _pentVelY; PentCenterX += _pentVelX;
            PentSpin(true); PentRegularUpdate(PentAngle);
        }
        return PentCenterY >= 420;
    }
    private void BackFrom13To10(int newPentPhase)
    {
        // Only 0 and 7 are stored. Phases 10, 11 and 12 then rebuild the pentagram before phase 13
        // resumes.
        if (newPentPhase == 0) PentPhase = newPentPhase;
        PhaseFrame = 0; Phase = 10;
        if (newPentPhase == 7) PentPhase = newPentPhase;
        InvincibilityFrame = 0;
    }

    private void UpdatePhase13()
    {
        FrameCommon();
        if (Invincible && _afterHitFrame == 0)
        {
            // Each new hit moves the open eye one bit: West, East, SouthWest, SouthEast, North,
            // then 32 wraps to West.
            _eyesOpen <<= 1;
            _afterHitFrame = 1;
            if (_eyesOpen == EfReset) _eyesOpen = 1;
        }
        else if (_afterHitFrame > 0)
        {
            // The previously open eye closes, or North when the cycle wraps to West, while the new
            // one opens over 70 frames.
            Toggle(_eyesOpen == 1 ? EfNorth : _eyesOpen >> 1, _eyesOpen, ref _afterHitFrame);
            if (_afterHitFrame >= EyeToggleFrames) _afterHitFrame = 0;
        }
        else
        {
            TrackFlagged(_eyesOpen);
        }

        // Each corner fires one pellet straight outward from the pentagram center, except during
        // slams.
        if (PhaseFrame % _patternInterval == 0 && !PentInSlam)
        {
            for (int i = 0; i < 5; i++)
            {
                int a = AngleMath.Iatan2(PentY[i] - PentCenterY, PentX[i] - PentCenterX);
                World.Pellets.AddSingle(PentX[i], PentY[i], a, 48);
            }
        }

        // Phases 0 and 7 hold for 100 frames. In phase 0, Lines hides the pentagram during that
        // hold.
        if (PhaseFrame == 100 && PentPhase == 0) { PentPhase = 1; PhaseFrame = 0; }
        if (PhaseFrame == 100 && PentPhase == 7) { PentPhase = 8; PhaseFrame = 0; }

        // Spins alternate clockwise and counter-clockwise for 200 frames each. The phase 2/4 block
        // then runs on the same frame a clockwise spin ends.
        if (PentPhase is 1 or 3 or 5)
        {
            if (PhaseFrame % PentagramInterval == 0) { PentSpin(true); PentRegularUpdate(PentAngle); }
            if (PhaseFrame >= 200) { PentPhase++; PhaseFrame = 0; }
        }
        if (PentPhase is 2 or 4)
        {
            if (PhaseFrame % PentagramInterval == 0) { PentSpin(false); PentRegularUpdate(PentAngle); }
            if (PhaseFrame >= 200) { PentPhase++; PhaseFrame = 0; PentAim(); }
        }
        else if (PentPhase == 6)
        {
            // The first slam returns to phase 10 with PentPhase 7.
            if (PentSlam(100)) BackFrom13To10(7);
        }
        else if (PentPhase == 8)
        {
            // The radius grows by 1 every 4 frames, so by 50 over 200 frames.
            if (PhaseFrame % PentagramInterval == 0) { PentRadius++; PentSpin(true); PentRegularUpdate(PentAngle); }
            if (PhaseFrame >= 200) { PentPhase = 9; PhaseFrame = 0; PentAim(); }
        }
        // This sits outside the chain above so the slam also runs on the frame phase 8 hands over.
        if (PentPhase == 9 && Phase == 13 && PentSlam(140)) BackFrom13To10(0);
        HitUpdate();
        if (Hp <= 0)
        {
            // Defeat here also clears every missile.
            World.Missiles.Reset(); _defeated = true;
        }
    }

    // ====================================================================
    public override void Update()
    {
        // Missiles advance every frame before the phase logic, in every phase.
        World.Missiles.Update();
        switch (Phase)
        {
        case 0: UpdatePhase0(); break;
        case 1:
            FrameCommon(); TrackFlagged(EfWest | EfEast); FromLateralPellets(); HitUpdate();
            // The phase exits at HP 15 or after 1100 frames.
            if (Hp <= HpPhase1End || PhaseFrame > 1100) Next(2);
            break;
        case 2:
            // This swaps the lateral eyes for the south pair.
            Toggle(EfWest | EfEast, EfSouthWest | EfSouthEast, ref PhaseFrame);
            if (PhaseFrame >= EyeToggleFrames) { Next(3); _subphase = 0; _iterations = 0; _missilePairs = 0; }
            break;
        case 3:
            // Phase 3 uses three random groups with spreading sweeps.
            FrameCommon(); MissilePairs(3, false); HitUpdate();
            if (Hp <= HpPhase3End || _iterations >= 5) Next(4);
            break;
        case 4:
            // This swaps the south pair back to the lateral eyes.
            Toggle(EfSouthWest | EfSouthEast, EfWest | EfEast, ref PhaseFrame);
            if (PhaseFrame >= EyeToggleFrames)
            {
                Next(5); _subphase = 0; _iterations = 0; _subphaseFrame = 0;
                // This sets the phase 5 firing period per rank.
                _patternInterval = ByRank(12, 8, 4, 2);
                _pelletAngle = 0;
            }
            break;
        case 5: UpdatePhase5(); break;
        case 6:
            Toggle(EfWest | EfEast, EfSouthWest | EfSouthEast, ref PhaseFrame);
            if (PhaseFrame >= EyeToggleFrames) { Next(7); _subphase = 0; _iterations = 0; _missilePairs = 0; PentAngle = 0; }
            break;
        case 7:
            // Phase 7 uses two groups with rotating sweeps.
            FrameCommon(); MissilePairs(2, true); HitUpdate();
            if (Hp <= HpPhase7End || _iterations > 4) Next(8);
            break;
        case 8:
            // This closes the south pair and opens North for the laser sweeps.
            Toggle(EfSouthWest | EfSouthEast, EfNorth, ref PhaseFrame);
            if (PhaseFrame >= EyeToggleFrames) { Next(9); _subphase = 0; _xEdgeOffset = 0; PentAngle = 0; }
            break;
        case 9: UpdatePhase9(); break;
        case 10:
            // Passing 0 as close opens all five eyes without closing any.
            Toggle(0, EfAll, ref PhaseFrame);
            if (PhaseFrame >= EyeToggleFrames) { Next(11); _subphase = 0; _eyesOpen = EfAll; _distance = 0; PentAngle = 0; }
            break;
        case 11: UpdatePhase11(); break;
        case 12: UpdatePhase12(); break;
        case 13: UpdatePhase13();
                break;
        }
    }

    /// <summary>Lines drawn in states 0/9/11 and by the pentagram.</summary>
    public IEnumerable<(int X1, int Y1, int X2, int Y2)> Lines()
    {
        if (Phase == 0)
        {
            // Each vertical laser runs from the iris to y 398 during the same windows Phase0Lasers
            // tests, and North's has no end.
            foreach (var (e, first, done) in new[] { (West, LateralOpen, LateralLaserDone),
                (East, LateralOpen, LateralLaserDone), (SouthWest, SouthOpen, SouthLaserDone),
                (SouthEast, SouthOpen, SouthLaserDone), (North, NorthOpen, int.MaxValue) })
                if (PhaseFrame > first && PhaseFrame < done)
                    yield return (e.OffcenterX, e.IrisTop, e.OffcenterX, 398);
        }
        else if (Phase == 9 && _subphase % 2 == 1)
        {
            // An odd _subphase means a sweep is running, and k is its iteration. Iteration 1 runs
            // right to left, and iteration 2 draws both ends.
            int k = _subphase / 2;
            if (k < 2) yield return (North.OffcenterX, North.IrisTop, LaserRight(_xEdgeOffset, k == 1), 400);
            else { yield return (North.OffcenterX, North.IrisTop, LaserRight(_xEdgeOffset, false), 400);
                   yield return (North.OffcenterX, North.IrisTop, LaserRight(_xEdgeOffset, true), 400); }
        }
        else if (Phase == 11 && _subphase == 1)
        {
            // This uses the same ring as PentagramBetweenEyes, drawn while the star is static.
            var ring = new[] { North, SouthWest, East, West, SouthEast };
            for (int i = 0; i < 5; i++) yield return (ring[i].OffcenterX, ring[i].IrisTop, ring[(i + 1) % 5].OffcenterX, ring[(i + 1) % 5].IrisTop);
        }
        else if (Phase == 11 && _subphase >= 2)
        {
            // The shrinking star is drawn from the current _distance.
            var pts = ShrinkPoints(_distance);
            for (int i = 0; i < 5; i++) yield return (pts[i].X, pts[i].Y, pts[(i + 1) % 5].X, pts[(i + 1) % 5].Y);
        }
        else if (Phase >= 12 && !(Phase == 13 && PentPhase == 0 && PhaseFrame < 100))
        {
            // No pentagram is drawn until a positive radius exists.
            if (PentRadius <= 0) yield break;
            // Line order: 0→2, 2→4, 4→1, 1→3, 3→0.
            int[] order = [0, 2, 4, 1, 3];
            for (int i = 0; i < 5; i++)
                yield return (PentX[order[i]], PentY[order[i]],
                              PentX[order[(i + 1) % 5]], PentY[order[(i + 1) % 5]]);
        }
    }

    /// <summary>
    /// Every mutable field is folded in a fixed order. A field left out here does not affect the
    /// hash, and reordering changes the value.
    /// </summary>
    public override void Hash(ref StateHasher h)
    {
        h.Add(Phase); h.Add(PhaseFrame); h.Add(InvincibilityFrame);
        h.Add(Hp); h.Add(Invincible); h.Add(_defeated);
        foreach (var e in _byFlag) { h.Add(e.Image); h.Add(e.HitboxInactive); }
        h.Add(_patternInterval); h.Add(_subphase); h.Add(_missilePairs); h.Add(_subphaseFrame);
        h.Add(_xEdgeOffset); h.Add(_distance); h.Add(_targetLeft); h.Add(_afterHitFrame);
        h.Add(_iterations); h.Add(_eyesOpen); h.Add(_angleSw); h.Add(_angleSe); h.Add(_pelletAngle);
        h.Add(PentPhase); h.Add(PentAngle); h.Add(PentRadius); h.Add(PentCenterX); h.Add(PentCenterY);
        h.Add(_pentVelX); h.Add(_pentVelY);
        for (int i = 0; i < PentagramPoints; i++) { h.Add(PentX[i]); h.Add(PentY[i]); }
    }

    /// <summary>
    /// All positions derive from Left and Top: the center is at +32/+24, OffcenterX is 4 px left of
    /// center, and the iris top, iris center and pupil bottom are 28, 32 and 36 px below Top.
    /// </summary>
    public sealed class Eye
    {
        public int Left, Top;
        public bool HitboxInactive = true;
        public int Image;
        public int CenterX => Left + 32;
        public int CenterY => Top + 24;
        public int OffcenterX => CenterX - 4;
        public int IrisTop => CenterY + 4;
        public int IrisCenterY => IrisTop + 3 + 1;
        public int PupilBottom => CenterY + 12;
    }
}
