/*
 * Runs the Kikuri boss fight: a two-stage entrance, then a phase machine in Update where phase 2
 * fires disc spirals, 3 pauses, 4 brings out two souls, 5 drops tears and fires crossed eye
 * lasers, and 6 cycles four patterns until defeat sets phase 8. Each pattern method reads and
 * advances the shared PhaseFrame and reuses the one scratch field _state for its rank-chosen
 * period or speed. Phase 6 patterns return the index of the next pattern and reset PhaseFrame to 0
 * when finished, which is what the pattern counters in Update watch for. Hash feeds every piece of
 * mutable state into a StateHasher in a fixed order.
 */
using System;
using System.Collections.Generic;

namespace Th01.Core.Game;

/// <summary>
/// Boss whose hitbox, phase thresholds and pattern timings are all fixed constants; only the rank,
/// the player position and World.Rng vary the output.
/// </summary>
public sealed class Kikuri : Boss
{
    /// <summary>
    /// Position, image cel and a move-throttling flag shared by the two souls and the ten tears.
    /// </summary>
    public sealed class Mover
    {
        public int Left;
        public int Top;
        /// <summary>
        /// Toggles between 0 and 1 so LockedMove only applies a move on every other call.
        /// </summary>
        public int LockFrame;
        public int Image;

        public void PosSet(int left, int top)
        {
            Left = left;
            Top = top;
        }

        /// <summary>
        /// Applies the offset on calls where LockFrame is 0 and skips the next call, so a soul
        /// called every frame moves at half the given speed; the result is clamped to x 32..576 and
        /// y 64..400.
        /// </summary>
        public void LockedMove(int dx, int dy)
        {
            if (LockFrame == 0)
            {
                Left = Math.Min(Math.Max(Left + dx, SoulAreaLeft), SoulAreaRight);
                Top = Math.Min(Math.Max(Top + dy, SoulAreaTop), SoulAreaBottom);
                LockFrame = 1;
            }
            else if (LockFrame >= 1)
            {
                LockFrame = 0;
            }
            else
            {
                LockFrame++;
            }
        }

        /// <summary>
        /// Field order is part of the hash; reordering these changes every state hash.
        /// </summary>
        public void Hash(ref StateHasher h)
        {
            h.Add(Left);
            h.Add(Top);
            h.Add(LockFrame);
            h.Add(Image);
        }
    }

    /// <summary>
    /// Exactly two souls; SoulMove and the pattern loops index them as 0 and 1, with soul 1
    /// mirroring soul 0 horizontally.
    /// </summary>
    public readonly Mover[] Souls = { new Mover(), new Mover() };
    public readonly Mover[] Tears = new Mover[10];
    /// <summary>
    /// Per-tear state: 0 means the slot is free, 1 means falling, 2 to 74 are ripple frames handled
    /// by RippleUpdate.
    /// </summary>
    public readonly int[] TearAnimFrame = new int[10];

    public const int DiscCenterX = 320;
    public const int DiscCenterY = 180;
    public const int DiscRadius = 90;
    public const int EyeLeftCenterX = 307;
    public const int EyeRightCenterX = 336;
    public const int EyeBottom = 147;
    public const int LightballCenterX = 320;
    public const int LightballCenterY = 224;

    /// <summary>
    /// Stage 0 of the entrance ends once InvincibilityFrame passes this value.
    /// </summary>
    private const int BarnDoorYEnd = 224;

    // Soul area for clamping.
    private const int SoulAreaLeft = 32;
    private const int SoulAreaTop = 64;
    private const int SoulAreaRight = 576;
    private const int SoulAreaBottom = 400;
    private const int TearTopMax = 384;

    private const int ColLaser = 0x0A;

    public const int Id = 14;
    public override bool Defeated => Phase == 8;

    /// <summary>
    /// Example: with the orb top at 184 its center is 200, so the larger distance is max(201, 200)
    /// = 201, divided by DefeatLineDistance, plus 15 white-in intervals.
    /// </summary>
    public override int DefeatTicks()
    {
        var orbCenterY = World.Orb.Top + 16;
        return Math.Max(orbCenterY + 1, 400 - orbCenterY) / DefeatLineDistance + 15 * DefeatWhiteinInterval;
    }

    public override int Width => 180;
    public override int Height => 180;

    public const int HpTotal = 14;
    public const int HpFirstRedWhiteValue = 6;
    public const int HpFirstWhiteValue = 10;
    public override int HpFirstRedWhite => HpFirstRedWhiteValue;
    public override int HpFirstWhite => HpFirstWhiteValue;
    public const int HpPhase2End = 10;
    public const int HpPhase5End = 6;
    public const int HpPhase6End = 0;
    public const int HitScore = 7000;

    /// <summary>
    /// Each entry is a palette color index.
    /// </summary>
    public override IReadOnlyList<int> FlashColors { get; } = new[] { 6, 11, 8, 2 };

    private const int HitboxLeft = 256;
    private const int HitboxRight = 352;
    private const int HitboxCenterY = 172;
    private const int HitboxTop = 132;
    private const int HitboxBottom = 180;

    public const int P4SoulActivation = 0;
    public const int P4Pattern = 1;
    public const int P4Done = 2;

    private int _entranceStage;

    /// <summary>
    /// Counts finished pattern runs, detected as PhaseFrame returning to 0 after a pattern resets
    /// it.
    /// </summary>
    private int _patternsDone;

    private int _subphase4;

    /// <summary>
    /// Index of the active phase 6 pattern (0 to 3), replaced each frame by that pattern's return
    /// value.
    /// </summary>
    private int _pattern6;

    /// <summary>
    /// Scratch value reused by whichever pattern is running: a firing period in frames or a laser
    /// speed, set at the pattern's start frame.
    /// </summary>
    private int _state;

    private int _spiralAngle;

    private int _spiralDrift;

    private int _spiralDistance;

    private int _discAngle;

    private int _randomRangeXHalf;

    /// <summary>
    /// Left 230 and top 90 place the 180 by 180 box centered on the disc center (320, 180).
    /// </summary>
    public Kikuri(GameWorld w) : base(w)
    {
        Hp = HpTotal;
        Left = DiscCenterX - 90;
        Top = DiscCenterY - 90;
        for (var i = 0; i < 10; i++)
        {
            Tears[i] = new Mover();
        }
    }

    public bool SoulsActive => Phase >= 4 || Phase == 8;

    public int EntranceStage => _entranceStage;

    /// <summary>
    /// Any rank outside the four named ones falls back to the Normal value.
    /// </summary>
    private int ByRank(int easy, int normal, int hard, int lunatic)
    {
        return World.Rank switch
        {
            Rank.Easy => easy,
            Rank.Normal => normal,
            Rank.Hard => hard,
            Rank.Lunatic => lunatic,
            _ => normal,
        };
    }

    private int PlayerCenterX => World.Player.Left + 16;

    private static int PlayerCenterY => Player.Top + 16;

    public const int RingsFrames = 100;
    public const int SoulW = 32;
    public const int SoulH = 32;
    public const int SoulCels = 3;
    public const int SoulCount = 2;
    public const int TearW = 16;
    public const int TearH = 16;
    public const int TearCount = 10;
    public const int RippleW = 16;

    /// <summary>
    /// Returns true only on the call that finishes the entrance and sets phase 2. Stage 0 advances
    /// InvincibilityFrame once every 3 frames, so from 0 to 225 it takes 675 calls. Stage 1
    /// advances PhaseFrame until it is odd, so after the first call each call adds 2 and it reaches
    /// 100 in about 50 calls.
    /// </summary>
    public override bool EntranceFrame()
    {
        if (_entranceStage == 0)
        {
            if (PhaseFrame == 0 && InvincibilityFrame == 0)
            {
                Invincible = false;
            }

            PhaseFrame++;
            if (PhaseFrame % 3 == 0)
            {
                InvincibilityFrame++;
                if (InvincibilityFrame > BarnDoorYEnd)
                {
                    InvincibilityFrame = 0;
                    PhaseFrame = 0;
                    _entranceStage++;
                }
            }

            return false;
        }

        // The check comes before the loop condition, so reaching 100 on an even step still ends
        // the entrance.
        do
        {
            PhaseFrame++;
            if (PhaseFrame >= RingsFrames)
            {
                Phase = 2;
                _patternsDone = 0;
                PhaseFrame = 0;
                return true;
            }
        } while (PhaseFrame % 2 == 0);

        return false;
    }

    /// <summary>
    /// Each phase case advances the frame, runs its patterns, then tests the orb, so a hit on the
    /// last frame of a pattern still counts before the transition check.
    /// </summary>
    public override void Update()
    {
        GameWorld w = World;

        switch (Phase)
        {
            case 2:
                FrameCommon();
                PatternSymmetricSpiralFromDisc();
                HitUpdate();
                // Only true right after a pattern reset PhaseFrame this frame, since FrameCommon
                // has already incremented it.
                if (PhaseFrame == 0)
                {
                    _patternsDone++;
                }

                if (!Invincible)
                {
                    // Leaves after HP drops to 10 or after six full spirals, whichever comes
                    // first, and only while not invincible.
                    if (Hp <= HpPhase2End || _patternsDone >= 6)
                    {
                        Phase = 3;
                        PhaseFrame = 0;
                        InvincibilityFrame = 0;
                        _patternsDone = 0;
                    }
                }

                break;

            // 100-frame pause with no patterns and no hit testing.
            case 3:
                PhaseFrame++;
                if (PhaseFrame >= 100)
                {
                    Phase = 4;
                    PhaseFrame = 0;
                    _subphase4 = P4SoulActivation;
                }
                break;

            case 4:
                FrameCommon();
                PatternSpinningAimedRings();
                // Activation returns 1 (P4Pattern) once the souls have risen; the spread pattern
                // returns 2 (P4Done) after frame 600.
                _subphase4 = _subphase4 == P4SoulActivation
                    ? Phase4SoulsActivate()
                    : PatternSoulsSpreads();
                HitUpdate();
                if (!Invincible && _subphase4 == P4Done)
                {
                    Phase = 5;
                    _pattern6 = 0;
                    PhaseFrame = 0;
                }
                break;

            case 5:
                FrameCommon();
                PatternSoulsDropTearsAndMoveDiagonally();
                PatternTwoCrossedEyeLasers();
                HitUpdate();
                if (!Invincible)
                {
                    // Ends at HP 6 or after 1600 frames.
                    if (Hp <= HpPhase5End || PhaseFrame > 1600)
                    {
                        Phase = 6;
                        PhaseFrame = 0;
                        InvincibilityFrame = 0;
                        _patternsDone = 0;
                    }
                }

                break;

            case 6:
                FrameCommon();
                PatternSoulsSingleAimedPelletAndMoveDiagonally();
                _pattern6 = _pattern6 switch
                {
                    0 => Pattern4SpiralAlongDisc(),
                    1 => PatternSingleLasersFromLeftEye(),
                    2 => PatternSoulsSymmetricRainLines(),
                    3 => PatternVerticalLasersFromTop(),
                    _ => _pattern6,
                };
                if (PhaseFrame == 0)
                {
                    _patternsDone++;
                }

                // After thirty finished phase 6 patterns HP is pinned at 1, so the next orb hit
                // can end the fight.
                if (_patternsDone > 29)
                {
                    Hp = 1;
                }
                HitUpdate();
                if (Hp <= 0)
                {
                    // Lasers 0 to 3 are reset when the boss is defeated.
                    for (var i = 0; i < 4; i++)
                    {
                        w.Lasers.Slots[i].Reset();
                    }

                    Phase = 8;
                    PhaseFrame = 0;
                }
                break;
        }

        // Reports the sub-pattern index only for phases 4 and 6; every other phase reports 0.
        PatternCur = Phase == 4 ? _subphase4 : Phase == 6 ? _pattern6 : 0;
    }

    private void FrameCommon()
    {
        PhaseFrame++;
        InvincibilityFrame++;
    }

    /// <summary>
    /// Uses the orb's top-left corner with strict bounds: Left must be 257 to 351 and Top 133 to
    /// 179.
    /// </summary>
    private bool HitTestOrb()
    {
        var o = World.Orb;
        return o.Left > HitboxLeft
            && o.Left < HitboxRight
            && o.Top > HitboxTop
            && o.Top < HitboxBottom;
    }

    private void HitUpdate()
    {
        HitCommon(HitTestOrb(), HitScore, 0, 0, -1, -1);
    }

    /// <summary>
    /// The cel cycles 0, 1, 2 every 12 frames even when the offset is zero, which is how the
    /// stationary souls keep animating.
    /// </summary>
    private void SoulMove(int i, int dx, int dy)
    {
        var s = Souls[i];
        s.LockedMove(dx, dy);
        if (PhaseFrame % 12 == 0)
        {
            s.Image = s.Image >= 2 ? 0 : s.Image + 1;
        }
    }

    private int SoulCenterX(int i) => Souls[i].Left + 16;
    private int SoulCenterY(int i) => Souls[i].Top + 16;

    /// <summary>
    /// Takes the first free slot; if all ten tears are active the new tear is dropped.
    /// </summary>
    private void TearsAdd(int left, int top)
    {
        for (var i = 0; i < 10; i++)
        {
            if (TearAnimFrame[i] == 0)
            {
                Tears[i].PosSet(left, top);
                Tears[i].Image = 0;
                TearAnimFrame[i] = 1;
                break;
            }
        }
    }

    /// <summary>
    /// Hits if the player's left edge is between left - 16 and left + extraW inclusive; with extraW
    /// 0 that is a 17-pixel range.
    /// </summary>
    private void TearRippleHittest(int left, int extraW)
    {
        GameWorld w = World;
        if (w.PlayerInvincible)
        {
            return;
        }

        if (w.Player.Left >= left - 16 && w.Player.Left <= left + extraW)
        {
            w.PlayerIsHit = true;
        }
    }

    /// <summary>
    /// A falling tear moves 8 px every other frame until its top passes 384, then its slot counter
    /// drives the ripple instead.
    /// </summary>
    private void TearsUpdate()
    {
        for (var i = 0; i < 10; i++)
        {
            if (TearAnimFrame[i] != 0)
            {
                var t = Tears[i];
                if (t.Top <= TearTopMax)
                {
                    t.LockedMove(0, 8);
                }
                else
                {
                    TearAnimFrame[i] = RippleUpdate(t.Left, TearAnimFrame[i]);
                }
            }
        }
    }

    /// <summary>
    /// The counter starts at 1 from TearsAdd, so the first ripple frame is 2. Frames 2 to 4 also
    /// play sound 7, the hit range widens at 10 and again at 20, frames 60 to 74 do not hit, and at
    /// 75 the slot returns to 0 and is free again.
    /// </summary>
    private int RippleUpdate(int tearLeft, int frame)
    {
        frame++;
        if (frame < 5)
        {
            TearRippleHittest(tearLeft, 0);
            World.Sound.PlaySe(7);
        }
        else if (frame < 10)
        {
            TearRippleHittest(tearLeft, 0);
        }
        else if (frame < 20)
        {
            TearRippleHittest(tearLeft - 16, 32);
        }
        else if (frame < 60)
        {
            TearRippleHittest(tearLeft - 32, 64);
        }
        else if (frame >= 75)
        {
            frame = 0;
        }

        return frame;
    }

    /// <summary>
    /// Both velocities come from PolarX with the frame counter as the angle, so they change as the
    /// frame advances; soul 1 takes the negated x velocity, mirroring soul 0.
    /// </summary>
    private void SoulsMoveDiagonallyAndTearsUpdate(int velocityBaseX, int velocityBaseY)
    {
        var vx = AngleMath.PolarX(0, velocityBaseX, PhaseFrame);
        var vy = AngleMath.PolarX(0, velocityBaseY, PhaseFrame);
        TearsUpdate();
        SoulMove(0, vx, vy);
        SoulMove(1, -vx, vy);
    }

    /// <summary>
    /// From frame 100, fires two pellets 128 angle units apart (opposite sides of the disc) every
    /// 4, 3, 2 or 1 frames by rank, at radius 90, or 50 on Lunatic. The spawn angle turns by -8 per
    /// volley while the heading drifts +1, and the run ends at frame 900 by resetting PhaseFrame.
    /// </summary>
    private void PatternSymmetricSpiralFromDisc()
    {
        if (PhaseFrame < 100)
        {
            return;
        }

        if (PhaseFrame == 100)
        {
            _spiralAngle = 0;
            _spiralDrift = 0;
            _state = ByRank(4, 3, 2, 1);
            _spiralDistance = ByRank(90, 90, 90, (90 - 40));
        }

        if (PhaseFrame % _state != 0)
        {
            return;
        }

        for (var i = 0; i < 2; i++)
        {
            var angle = (_spiralAngle + i * 128) & 0xFF;
            var px = AngleMath.PolarX(DiscCenterX, _spiralDistance, angle);
            var py = AngleMath.PolarY(DiscCenterY, _spiralDistance, angle);
            World.Pellets.AddSingle(px, py, (angle + _spiralDrift) & 0xFF, 50, PelletMotion.Regular, 0, 0, 0);
        }

        // 900 is divisible by every rank period, so this check is always reached on a firing
        // frame.
        if (PhaseFrame >= (100 + 800))
        {
            PhaseFrame = 0;
        }

        _spiralAngle = (_spiralAngle - 8) & 0xFF;
        _spiralDrift = (_spiralDrift + 1) & 0xFF;
    }

    /// <summary>
    /// Every 80, 60, 55 or 50 frames, places eight pellets 32 units apart (a full 256-unit ring) 16
    /// px around (316, 224), all given the same aim angle toward the player from (320, 224).
    /// </summary>
    private void PatternSpinningAimedRings()
    {
        var period = ByRank(80, 60, 55, 50);
        if (PhaseFrame % period != 0)
        {
            return;
        }

        for (var i = 0; i < 8; i++)
        {
            var angle = i * 32;
            var px = AngleMath.PolarX(316, 16, angle);
            var py = AngleMath.PolarY(224, 16, angle);
            var aimAngle = AngleMath.Iatan2(PlayerCenterY + 4 - 224, PlayerCenterX + 4 - 320);
            World.Pellets.AddSingle(px, py, aimAngle, 48, PelletMotion.Spin, 32, (320 - 8), 224);
        }
    }

    /// <summary>
    /// At frame 200 both souls appear at (304, 208); after that they move on even frames, and
    /// LockedMove halves that again, so each rises 3 px every 4 frames. Soul 0's top passes below
    /// 96 after 38 moves (208 - 114 = 94), about 152 frames later.
    /// </summary>
    private int Phase4SoulsActivate()
    {
        const int ActivationStart = 200;
        if (PhaseFrame == ActivationStart)
        {
            for (var i = 0; i < 2; i++)
            {
                Souls[i].PosSet(304, 208);
            }
        }
        else if (PhaseFrame > ActivationStart && PhaseFrame % 2 == 0)
        {
            SoulMove(0, -4, -3);
            SoulMove(1, 4, -3);
            if (Souls[0].Top < 96)
            {
                return 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// Every 80 frames each soul fires a rank-chosen spread group from just above its center;
    /// returns 1 through frame 600 and 2 afterwards.
    /// </summary>
    private int PatternSoulsSpreads()
    {
        SoulMove(0, 0, 0);
        SoulMove(1, 0, 0);

        const int DropGroupFrames = 80;
        if (PhaseFrame % DropGroupFrames == 0)
        {
            for (var i = 0; i < 2; i++)
            {
                var px = SoulCenterX(i) - 4;
                var py = SoulCenterY(i) - 8;
                var group = World.Rank switch
                {
                    Rank.Easy => PelletGroup.TwoSpreadWideAimed,
                    Rank.Normal => PelletGroup.ThreeSpreadWideAimed,
                    Rank.Hard => PelletGroup.FiveSpreadWideAimed,
                    Rank.Lunatic => PelletGroup.FiveSpreadWide,
                    _ => PelletGroup.ThreeSpreadWideAimed,
                };
                World.Pellets.AddGroup(px, py, group, 55);
            }
        }

        if (PhaseFrame <= 600)
        {
            return 1;
        }

        return 2;
    }

    private void PatternSoulsDropTearsAndMoveDiagonally()
    {
        const int FirstTearFrames = 10;
        if (PhaseFrame < FirstTearFrames)
        {
            // _state is refreshed on the first ten frames of the phase, before any multiple of it
            // can be reached.
            _state = ByRank(200, 160, 140, 120);
        }

        if (_state > 0 && PhaseFrame % _state == 0)
        {
            TearsAdd(SoulCenterX(0) - 4, SoulCenterY(0) - 8);
            TearsAdd(SoulCenterX(1) - 4, SoulCenterY(1) - 8);
        }

        SoulsMoveDiagonallyAndTearsUpdate(6, 2);
    }

    /// <summary>
    /// From frame 400, every 200 frames: the left eye aims 60 px right of the player and the right
    /// eye 60 px left, so the two lasers cross.
    /// </summary>
    private void PatternTwoCrossedEyeLasers()
    {
        if (PhaseFrame > 200 && PhaseFrame % 200 == 0)
        {
            World.Lasers[0].Spawn(EyeLeftCenterX, EyeBottom, World.Player.Left + 60, 400, 50, ColLaser, 20, 8);
            World.Lasers[1].Spawn(EyeRightCenterX, EyeBottom, World.Player.Left - 60, 400, 50, ColLaser, 20, 8);
            World.Sound.PlaySe(6);
        }
    }

    private void PatternSoulsSingleAimedPelletAndMoveDiagonally()
    {
        if (PhaseFrame % 200 == 0)
        {
            for (var i = 0; i < 2; i++)
            {
                World.Pellets.AddGroup(SoulCenterX(i) - 4, SoulCenterY(i) - 4, PelletGroup.OneAimed, 40);
            }
        }

        SoulsMoveDiagonallyAndTearsUpdate(4, 2);
    }

    /// <summary>
    /// From frame 100, every 14, 8, 6 or 4 frames, fires from two opposite points on the disc rim
    /// (angles PhaseFrame * 4 and +128). Each point emits four pellets 64 units apart, so a volley
    /// is eight pellets, and the heading turns by -5 per volley. The first volley after frame 600
    /// resets PhaseFrame and returns 1.
    /// </summary>
    private int Pattern4SpiralAlongDisc()
    {
        const int SpiralStart = 100;
        if (PhaseFrame < SpiralStart)
        {
            return 0;
        }

        if (PhaseFrame == SpiralStart)
        {
            _discAngle = 32;
            _state = ByRank(14, 8, 6, 4);
        }

        if (_state > 0 && PhaseFrame % _state == 0)
        {
            for (var i = 0; i < 4; i += 2)
            {
                var angle = (PhaseFrame * 4 + 64 * i) & 0xFF;
                var px = AngleMath.PolarX(DiscCenterX, DiscRadius, angle);
                var py = AngleMath.PolarY(DiscCenterY, DiscRadius, angle);
                for (var j = 0; j < 4; j++)
                {
                    World.Pellets.AddSingle(px, py, (_discAngle + j * 64) & 0xFF, 36, PelletMotion.Regular, 0, 0, 0);
                }
            }

            if (PhaseFrame <= 600)
            {
                _discAngle = (_discAngle - 5) & 0xFF;
                return 0;
            }
            else
            {
                PhaseFrame = 0;
                return 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// The offset is Rng.Next() modulo twice the range, shifted down by the range; with range 60
    /// that gives -60 to 59 when Next is non-negative.
    /// </summary>
    private void FireRandomAimedEyeLaser(int i, int originLeft, int aimRangeX, int speed, int w)
    {
        var dx = World.Rng.Next() % (aimRangeX * 2) - aimRangeX;
        World.Lasers[i].Spawn(originLeft, EyeBottom, World.Player.Left + dx, 400, speed, ColLaser, 20, w);
    }

    /// <summary>
    /// Fires laser slot 0 at frame 250 and slots 1 to 5 at frames 280 to 400, every 30 frames,
    /// since (PhaseFrame - 250) / 30 gives 1 to 5. Speed is 52, 56, 60 or 64 by rank, and the run
    /// ends after frame 500 with next pattern 2.
    /// </summary>
    private int PatternSingleLasersFromLeftEye()
    {
        const int LeftStart = 200;
        if (PhaseFrame <= LeftStart)
        {
            return 1;
        }
        if (PhaseFrame == 250)
        {
            const int AimSpread = 0x3C;

            const int BaseSpeed = 0x38;

            const int SpeedStep = 4;
            _state = ByRank(BaseSpeed - SpeedStep, BaseSpeed, BaseSpeed + SpeedStep, BaseSpeed + SpeedStep * 2);
            World.Sound.PlaySe(6);
            FireRandomAimedEyeLaser(0, EyeLeftCenterX, AimSpread, _state, 4);
        }
        else if (PhaseFrame is 280 or 310 or 340 or 370 or 400)
        {
            World.Sound.PlaySe(6);
            FireRandomAimedEyeLaser((PhaseFrame - 250) / 30, EyeLeftCenterX, 60, _state, 4);
        }

        if (PhaseFrame > 500)
        {
            PhaseFrame = 0;
            return 2;
        }
        return 1;
    }

    /// <summary>
    /// From frame 100 to 250, every 35, 25, 23 or 22 frames, each soul fires six gravity pellets:
    /// three at angle 0 with speeds 48, 32, 16 and three at angle 128 with speeds 16, 32, 48. It
    /// then returns 3.
    /// </summary>
    private int PatternSoulsSymmetricRainLines()
    {
        const int RainStart = 100;
        if (PhaseFrame >= RainStart)
        {
            if (PhaseFrame == RainStart)
            {
                _state = ByRank(35, 25, 23, 22);
            }

            if (_state > 0 && PhaseFrame % _state == 0)
            {
                for (var i = 0; i < 2; i++)
                {
                    var px = SoulCenterX(i) - 4;
                    var py = SoulCenterY(i) - 4;
                    var spreadCount = 6;
                    int[] spreadAngles = { 0, 0, 0, 128, 128, 128 };
                    int[] spreadSpeeds = { 48, 32, 16, 16, 32, 48 };
                    for (var j = 0; j < spreadCount; j++)
                    {
                        World.Pellets.AddSingle(px, py, spreadAngles[j], spreadSpeeds[j], PelletMotion.Gravity, 1, 0, 0);
                    }
                    World.Sound.PlaySe(7);
                }
            }
        }
        if (PhaseFrame > (RainStart + 150))
        {
            PhaseFrame = 0;
            return 3;
        }
        return 2;
    }

    /// <summary>
    /// Fires one falling laser every 10 frames from frame 100 through 190, so slots 0 to 9 land at
    /// x = n * 64 plus a random offset. At frame 190 the last laser fires before the reset, and the
    /// cycle returns to pattern 0.
    /// </summary>
    private int PatternVerticalLasersFromTop()
    {
        const int LasersStart = 100;
        if (PhaseFrame < LasersStart)
        {
            return 3;
        }
        if (PhaseFrame == LasersStart)
        {
            const int BaseSpeed = 64;
            _state = ByRank(60, BaseSpeed, BaseSpeed + 4, BaseSpeed + 8);
            _randomRangeXHalf = ByRank(0, 10, 16, 20);
        }

        const int LaserInterval = 10;
        if (PhaseFrame % LaserInterval == 0)
        {
            var n = (PhaseFrame - LasersStart) / LaserInterval;
            // Half-width 0 on Easy makes the modulus 1, giving an offset of 0; on Normal the
            // modulus is 21, giving -10 to 10 when Next is non-negative.
            var x = World.Rng.Next() % (_randomRangeXHalf * 2 + 1) - _randomRangeXHalf;
            var px = n * 64 + x;

            const int LaserTop = 64;
            World.Lasers[n].Spawn(px, LaserTop, px, 400, _state, ColLaser, 20, 8);
            World.Sound.PlaySe(6);
        }

        if (PhaseFrame >= (50 + 140))
        {
            PhaseFrame = 0;
            return 0;
        }
        return 3;
    }

    /// <summary>
    /// Adding a field to the boss needs a matching Add here, or two diverging states can hash the
    /// same.
    /// </summary>
    public override void Hash(ref StateHasher h)
    {
        h.Add(Phase);
        h.Add(PhaseFrame);
        h.Add(InvincibilityFrame);
        h.Add(Hp);
        h.Add(Invincible);
        h.Add(_entranceStage);
        h.Add(_patternsDone);
        h.Add(_subphase4);
        h.Add(_pattern6);
        h.Add(_state);
        h.Add(_spiralAngle);
        h.Add(_spiralDrift);
        h.Add(_spiralDistance);
        h.Add(_discAngle);
        h.Add(_randomRangeXHalf);
        foreach (var s in Souls)
        {
            s.Hash(ref h);
        }
        for (var i = 0; i < 10; i++)
        {
            Tears[i].Hash(ref h);
            h.Add(TearAnimFrame[i]);
        }
    }
}
