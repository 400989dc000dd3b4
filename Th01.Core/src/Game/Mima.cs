/*
 * Runs a two-form boss fight as a per-frame state machine. EntranceFrame returns false until the
 * entrance is over, and then Update drives Phase 1 (four patterns in rotation), a short Phase 2
 * that moves the boss back to its base position, and Phase 3 (four more patterns) until Hp reaches
 * zero. Each pattern is driven by PhaseFrame, which FrameCommon increments before the pattern
 * runs; a pattern ends itself by setting PhaseFrame to 0, and Update then moves PatternCur to the
 * next pattern. Most patterns use a rotating square (two in one pattern) whose corners are
 * recomputed from the boss center and serve as spawn points for pellets, missiles and lasers. Hash
 * folds all of this state into a StateHasher.
 */
namespace Th01.Core.Game;

public sealed class Mima : Boss
{
    public override System.Collections.Generic.IReadOnlyList<int> FlashColors { get; } = [3, 9];
    public const int W = 128;
    public const int H = 160;
    public const int BaseCenterX = 320;
    public const int BaseCenterY = 200;
    public const int BaseLeft = 256;
    public const int BaseTop = 120;
    public const int HpTotal = 12;
    public const int HpPhase1End = 6;
    public const int HpPhase3End = 0;
    public const int HitScore = 5000;
    /// <summary>
    /// Radius 80 is both the size the square grows to in several patterns and the value SpreadIn
    /// and PatternHop count down against.
    /// </summary>
    private const int SealRadius = 80;
    private const int SealCircumsquareRadius = 112;
    private const int SquareInterval = 8;
    private const int SquareRadiusStep = 8;
    private const int SquareInitialRadius = 32;
    /// <summary>
    /// Sentinel stored in a pillar's time once that pillar has fired its final spread;
    /// PatternPillars ends when all eight hold it.
    /// </summary>
    private const int PixelNone = -999;
    private const int PillarCount = 8;
    private const int DelayPerCircle = 20;
    private const int PillarW = 32;
    private const int KeyframeCircles = 100;
    private const int KeyframeCircleLast = 240;
    private const int TimeCircles = 128;
    private const int TimePillars = 32;
    private const int TimePillarsDone = 16;
    public const int DefeatFadeTicks = 75;

    private int _direction;
    private int _speed;
    private int _targetLeft;
    private int _missileAngle;
    private int _pelletAngle;
    public int SquareAngle;
    public int SquareFlag;
    public int SquareRadius;
    private int _sqCenterX;
    private int _sqCenterY;
    public bool CastVisible;
    private bool _entranceStarted;
    private int _entranceWait;
    private bool _defeated;
    private int _spreadInInterval = 4;
    private int _spreadInSpeed = 8;
    /// <summary>
    /// 255 marks the hop pattern as not yet started; 0 is the vanish step and 1 to 4 are the hops.
    /// </summary>
    private int _hop = 255;
    /// <summary>
    /// Corner positions of square 0 and square 1, four each, written by SetCorners and read through
    /// SquareCorner.
    /// </summary>
    private readonly (int X, int Y)[,] _corners = new (int X, int Y)[2, 4];
    /// <summary>
    /// Per-pillar state for PatternPillars, indexed 0 to 7: countdown time, horizontal center, and
    /// a bottom set to 400 at pattern start.
    /// </summary>
    private readonly int[] _pTime = new int[8];
    private readonly int[] _pCenterX = new int[8];
    private readonly int[] _pBottom = new int[8];
    public bool MeteorActive = true;

    public Mima(GameWorld w) : base(w)
    {
        Hp = HpTotal;
        Left = BaseLeft;
        Top = 64;
        World.Particles.Init();
    }

    public override int Width => W;

    public override int Height => H;

    public override bool Defeated => _defeated;

    public (int X, int Y) SquareCorner(int which, int i) => _corners[which, i];

    /// <summary>
    /// Any rank outside the four listed falls back to the Normal value.
    /// </summary>
    private int ByRank(int easy, int normal, int hard, int lunatic) =>
        World.Rank switch
        {
            Rank.Easy => easy,
            Rank.Normal => normal,
            Rank.Hard => hard,
            Rank.Lunatic => lunatic,
            _ => normal,
        };

    /// <summary>
    /// The player's centers are 16 pixels right of and below the left and top edges.
    /// </summary>
    private int PlayerCenterX => World.Player.Left + 16;
    /// <summary>
    /// Unlike the x center, this reads the static Player.Top rather than a member of the
    /// World.Player instance.
    /// </summary>
    private static int PlayerCenterY => Player.Top + 16;

    public override int DefeatTicks()
    {
        // With orb Top 84, travel is 100 and the result is max(101, 300) / 2 + 75 = 225; with Top
        // 184 it is max(201, 200) / 2 + 75 = 175.
        int travel = World.Orb.Top + 16;
        return System.Math.Max(travel + 1, 400 - travel) / 2 + DefeatFadeTicks;
    }

    /// <summary>
    /// Signals completion by zeroing PhaseFrame, the same end signal the patterns use, and only
    /// moves the boss at frame 10. The end test runs only on frames divisible by _spreadInInterval
    /// and passes once 80 - (speed / interval) * (PhaseFrame - 10) is negative: with interval 4 and
    /// speed 8 that needs PhaseFrame - 10 &gt; 40, so the first checked frame is 52. speed /
    /// interval is integer division, so speed must be at least interval or the step is 0 and the
    /// test never passes.
    /// </summary>
    private void SpreadIn(int finalLeft, int finalTop)
    {
        if (PhaseFrame < 10)
        {
            return;
        }
        if (PhaseFrame == 10)
        {
            Left = finalLeft;
            Top = finalTop;
            return;
        }
        if (PhaseFrame % _spreadInInterval != 0)
        {
            return;
        }
        if (SealRadius - (_spreadInSpeed / _spreadInInterval) * (PhaseFrame - 10) < 0)
        {
            PhaseFrame = 0;
        }
    }

    /// <summary>
    /// The first call resets state and updates the missile and particle pools once. After that
    /// PhaseFrame advances only on every second call, because each advancing call sets
    /// _entranceWait to 1 and the next call just spends it. With interval 1 and speed 2, SpreadIn
    /// ends at PhaseFrame 51 (80 - 2 * 41 &lt; 0), so the method returns true on its 101st call and
    /// enters Phase 1 with the hop pattern's state primed.
    /// </summary>
    public override bool EntranceFrame()
    {
        if (!_entranceStarted)
        {
            _entranceStarted = true;
            World.Missiles.Update();
            World.Particles.Update(ParticleOrigin.TopRight);
            PhaseFrame = 0;
            HitboxOrbInactive = false;
            _spreadInInterval = 1;
            _spreadInSpeed = 2;
            MeteorActive = true;
            _entranceWait = 0;
        }
        if (_entranceWait > 0)
        {
            _entranceWait--;
            return false;
        }
        PhaseFrame++;
        SpreadIn(BaseLeft, BaseTop);
        if (PhaseFrame != 0)
        {
            _entranceWait = 1;
            return false;
        }
        Phase = 1;
        PatternCur = 0;
        HopInit();
        return true;
    }

    private void SquareInit(int flag)
    {
        SquareFlag = flag;
        SquareRadius = SquareInitialRadius;
        SquareAngle = 0;
    }

    /// <summary>
    /// Angles use 256 steps per turn, so adding 64 moves to the next corner a quarter turn away and
    /// &amp; 255 wraps; angle 200 gives corners at 200, 8, 72 and 136.
    /// </summary>
    private void SetCorners(int which, int angle)
    {
        for (int i = 0; i < 4; i++)
        {
            _corners[which, i] = (
                AngleMath.PolarX(_sqCenterX, SquareRadius, angle),
                AngleMath.PolarY(_sqCenterY, SquareRadius, angle));
            angle = (angle + 64) & 255;
        }
    }

    // Square 0 follows flag bit 0 and SquareAngle, square 1 flag bit 1 and (-SquareAngle) & 255.
    private void SquareSet()
    {
        // The center is taken from the boss each time, so the corners follow any boss movement.
        _sqCenterX = CenterX;
        _sqCenterY = CenterY;
        if ((SquareFlag & 1) != 0)
        {
            SetCorners(0, SquareAngle);
        }
        if ((SquareFlag & 2) != 0)
        {
            SetCorners(1, (0 - SquareAngle) & 255);
        }
    }

    private void SquareDeactivate()
    {
        SquareSet();
        SquareFlag = 0;
    }

    private void TurnSquare(int delta)
    {
        SquareAngle = (SquareAngle + delta) & 255;
    }

    private void FireStaticFromCorner(int x, int y, int speed)
    {
        // The angle runs from the square's center through the corner, so the pellet flies radially
        // outward from the square.
        int angle = AngleMath.Iatan2(y - _sqCenterY, x - _sqCenterX);
        World.Pellets.AddSingle(x, y, angle, speed, PelletMotion.Regular, 0, 0, 0);
    }

    /// <summary>
    /// Starts at PhaseFrame 100 and acts on frames divisible by 8, first at 104. The radius grows
    /// from 32 to 112 in ten steps, reaching 112 at frame 176; frames 184 to 280 fire a
    /// player-aimed pellet at half speed from each corner, and frames 288 to 360 fire radial
    /// pellets at full speed. The square turns +12 steps per tick before frame 260 and -12 after,
    /// and the pattern ends at frame 361.
    /// </summary>
    private void PatternAimedThenStatic()
    {
        if (PhaseFrame < KeyframeCircles)
        {
            return;
        }
        if (PhaseFrame == KeyframeCircles)
        {
            SquareInit(1);
            _speed = ByRank(64, 72, 80, 88);
            World.Sound.PlaySe(8);
        }
        if (PhaseFrame % 8 == 0)
        {
            // Corners are computed before the turn and radius change, so pellets fired below leave
            // from the pre-turn corners; the second SquareSet afterwards stores the new ones.
            SquareSet();
            TurnSquare(PhaseFrame < 260 ? 12 : -12);
            if (SquareRadius < SealCircumsquareRadius)
            {
                SquareRadius += SquareRadiusStep;
            }
            else if (PhaseFrame > 280)
            {
                for (int i = 0; i < 4; i++)
                {
                    FireStaticFromCorner(_corners[0, i].X, _corners[0, i].Y, _speed);
                    World.Sound.PlaySe(7);
                }
            }
            else
            {
                for (int i = 0; i < 4; i++)
                {
                    int aimX = PlayerCenterX - 4;
                    int angle = AngleMath.Iatan2(PlayerCenterY - _corners[0, i].Y, aimX - _corners[0, i].X);
                    World.Pellets.AddSingle(
                        _corners[0, i].X, _corners[0, i].Y, angle, _speed / 2,
                        PelletMotion.Regular, 0, 0, 0);
                    World.Sound.PlaySe(7);
                }
            }
            SquareSet();
        }
        if (PhaseFrame > 360)
        {
            SquareDeactivate();
            PhaseFrame = 0;
        }
    }

    private void PatternAimedMissiles()
    {
        // The radius reaches 80 at frame 148. The player's left edge is sampled once, at frame
        // 224. After frame 240, every 8th frame all four corners launch missiles with one shared
        // velocity toward that stored spot. The pattern ends after frame 320.
        if (PhaseFrame < KeyframeCircles)
        {
            return;
        }
        if (PhaseFrame == KeyframeCircles)
        {
            SquareInit(1);
            _speed = ByRank(96, 104, 112, 118);
            World.Sound.PlaySe(8);
        }
        if (PhaseFrame % 8 == 0)
        {
            SquareSet();
            TurnSquare(-12);
            if (SquareRadius < SealRadius)
            {
                SquareRadius += SquareRadiusStep;
            }
            else if (PhaseFrame == 224)
            {
                _targetLeft = World.Player.Left;
            }
            else if (PhaseFrame > KeyframeCircleLast)
            {
                // The aim x is the stored left edge plus 8, and the angle is taken from the
                // square's center, so all four missiles share one velocity and travel parallel.
                int angle = AngleMath.Iatan2(
                    PlayerCenterY - _sqCenterY,
                    _targetLeft + 16 - 8 - _sqCenterX);
                int velocityX = AngleMath.PolarX(0, _speed, angle);
                int velocityY = AngleMath.PolarY(0, _speed, angle);
                for (int i = 0; i < 4; i++)
                {
                    // Velocities are in the 1/16-pixel units Missiles uses; >> 4 then << 4 rounds
                    // each component down to a multiple of 16, so 37 becomes 32 and -37 becomes
                    // -48.
                    World.Missiles.Add(
                        _corners[0, i].X, _corners[0, i].Y, (velocityX >> 4) << 4, (velocityY >> 4) << 4);
                }
                World.Sound.PlaySe(6);
            }
            SquareSet();
        }
        if (PhaseFrame > 320)
        {
            SquareDeactivate();
            PhaseFrame = 0;
        }
    }

    /// <summary>
    /// Uses both squares (flag 3), turning -6 steps per tick with square 1 mirrored; once radius
    /// 112 is reached at frame 176, every 8th frame all eight corners fire radial pellets. The cast
    /// becomes visible at frame 50, and when the pattern ends after frame 320 the meteor is
    /// reactivated.
    /// </summary>
    private void PatternTwoSquares()
    {
        if (PhaseFrame == KeyframeCircles / 2)
        {
            CastVisible = true;
        }
        if (PhaseFrame < KeyframeCircles)
        {
            return;
        }
        if (PhaseFrame == KeyframeCircles)
        {
            SquareInit(3);
            _speed = ByRank(64, 72, 80, 88);
            World.Sound.PlaySe(8);
        }
        if (PhaseFrame % 8 == 0)
        {
            SquareSet();
            TurnSquare(-6);
            // SpawnWithCloud is raised only around this tick's spawns and set back to false before
            // the block ends.
            World.Pellets.SpawnWithCloud = true;
            if (SquareRadius < SealCircumsquareRadius)
            {
                SquareRadius += SquareRadiusStep;
            }
            else
            {
                for (int i = 0; i < 4; i++)
                {
                    FireStaticFromCorner(_corners[0, i].X, _corners[0, i].Y, _speed);
                    FireStaticFromCorner(_corners[1, i].X, _corners[1, i].Y, _speed);
                    World.Sound.PlaySe(7);
                }
            }
            SquareSet();
            World.Pellets.SpawnWithCloud = false;
        }
        if (PhaseFrame > 320)
        {
            SquareDeactivate();
            PhaseFrame = 0;
            MeteorActivate();
        }
    }

    /// <summary>
    /// Only the off-to-on change also hides the cast; calling this while the meteor is active
    /// changes nothing.
    /// </summary>
    private void MeteorActivate()
    {
        if (!MeteorActive)
        {
            MeteorActive = true;
            CastVisible = false;
        }
    }

    /// <summary>
    /// Speed 16 at interval 4 makes each hop's SpreadIn finish at PhaseFrame 32, the first multiple
    /// of 4 where 80 - 4 * (PhaseFrame - 10) is negative. The starting direction is a random 0 or
    /// 1.
    /// </summary>
    private void HopInit()
    {
        _hop = 255;
        _spreadInInterval = 4;
        _direction = World.Rng.Next() % 2;
        _spreadInSpeed = 16;
    }

    /// <summary>
    /// Step 0 vanishes: the orb hitbox is off and PhaseFrame is reset at 52, the first multiple of
    /// 4 with (PhaseFrame - 10) * 2 &gt;= 80. Steps 1 to 4 each place the boss at frame 4, keep the
    /// hitbox off until frame 12, and end at frame 32 with a ring of pellets. Setting PhaseFrame
    /// back to 1 between steps keeps Update from treating a step's end as the pattern's end; only
    /// after step 4 does PhaseFrame stay 0.
    /// </summary>
    private void PatternHop()
    {
        if (_hop == 255)
        {
            MeteorActive = false;
            CastVisible = false;
            _hop = 0;
            PhaseFrame = 1;
        }
        if (_hop == 0)
        {
            HitboxOrbInactive = true;
            if (PhaseFrame >= 10
                && PhaseFrame % 4 == 0
                && (PhaseFrame - 10) * 2 >= SealRadius)
            {
                PhaseFrame = 0;
            }
        }
        else
        {
            if (PhaseFrame == 4)
            {
                // Direction 0 moves right through lefts 0, 128, 256 and 384; direction 1 moves
                // left through 512, 384, 256 and 128.
                Left = _direction == 0 ? ((_hop - 1) * 128) : (640 - (_hop * 128));
                Top = 96;
            }
            HitboxOrbInactive = PhaseFrame < 12;
            SpreadIn(Left, Top);
        }
        if (PhaseFrame != 0)
        {
            return;
        }
        if (_hop != 0)
        {
            _speed = ByRank(30, 35, 40, 45);
            int count = ByRank(5, 8, 10, 12);
            int angle = 0;
            for (int i = 0; i < count; i++)
            {
                World.Pellets.AddSingle(CenterX, CenterY, angle, _speed, PelletMotion.Chase, _speed, 0, 0);
                // 256 / count is truncated, so for 5 or 12 pellets the last gap is slightly wider:
                // 5 * 51 = 255 and 12 * 21 = 252 of 256 steps.
                angle = (angle + 256 / count) & 255;
            }
        }
        // After the fourth hop the direction flips for the next run and PhaseFrame stays 0, which
        // ends the pattern.
        if (_hop >= 4)
        {
            _hop = 255;
            _direction = 1 - _direction;
            MeteorActive = true;
            PhaseFrame = 0;
        }
        else
        {
            _hop++;
            PhaseFrame = 1;
        }
    }

    // A random x in the half-open range min <= x < min + width.
    private int RandX(int min, int width) => min + World.Rng.Next() % width;

    /// <summary>
    /// Pillar i is serviced only on frames where PhaseFrame % 8 == i and PhaseFrame &gt; 100 + 20 *
    /// i, so pillars start 20 frames apart and each ticks every 8 frames. Its time drops by 8 per
    /// tick from 128; at 32 and 24 it can hit the player, and at 16 it fires one spread and becomes
    /// PixelNone. The pattern ends once every pillar has finished.
    /// </summary>
    private void PatternPillars()
    {
        bool IsCircleFrame(int i) => PhaseFrame % PillarCount == i
            && PhaseFrame > KeyframeCircles + i * DelayPerCircle;
        if (PhaseFrame == KeyframeCircles / 2)
        {
            CastVisible = true;
        }
        if (PhaseFrame < KeyframeCircles)
        {
            return;
        }
        if (PhaseFrame == KeyframeCircles)
        {
            for (int i = 0; i < PillarCount; i++)
            {
                _pTime[i] = TimeCircles;
                _pBottom[i] = 400;
            }
            // Centers are drawn in fixed bands: pillar 0 from 16 to 63, pillar 1 from 577 to 624,
            // and the rest alternating between ranges left and right of x 320, such as 128 to 287
            // for pillar 4 and 336 to 495 for pillar 5.
            _pCenterX[0] = RandX(16, PillarW + 16);
            _pCenterX[1] = 608 - RandX(0, PillarW + 16) + 16;
            _pCenterX[2] = RandX(64, 224);
            _pCenterX[3] = RandX(336, 224);
            _pCenterX[4] = RandX(128, 160);
            _pCenterX[5] = RandX(336, 160);
            _pCenterX[6] = RandX(64, 224);
            _pCenterX[7] = RandX(336, 224);
            World.Sound.PlaySe(8);
        }
        // This loop can take a time from 40 to 32, and the loop further down then handles that
        // same tick as the first damaging one, so a pillar can hit on two ticks, at 32 and at 24.
        for (int i = 0; i < PillarCount; i++)
        {
            if (IsCircleFrame(i) && _pTime[i] > TimePillars)
            {
                _pTime[i] -= 8;
            }
        }
        for (int i = 0; i < PillarCount; i++)
        {
            if (PhaseFrame == KeyframeCircles + i * DelayPerCircle)
            {
                World.Sound.PlaySe(12);
            }
        }
        if (PhaseFrame == KeyframeCircleLast)
        {
            MeteorActivate();
        }
        for (int i = 0; i < PillarCount; i++)
        {
            if (!IsCircleFrame(i) || _pTime[i] > TimePillars)
            {
                continue;
            }
            if (_pTime[i] > TimePillarsDone)
            {
                if (_pTime[i] == TimePillars)
                {
                    World.Sound.PlaySe(7);
                }
                // The player is hit when its left edge lies strictly between center - 40 and
                // center + 8.
                if (!World.PlayerInvincible
                    && World.Player.Left > _pCenterX[i] - PillarW - 8
                    && World.Player.Left < _pCenterX[i] + 8)
                {
                    World.PlayerIsHit = true;
                }
                _pTime[i] -= 8;
            }
            else if (_pTime[i] != PixelNone)
            {
                // Each pillar ends with one aimed spread from the boss at speed 36.
                World.Pellets.AddGroup(
                    CenterX, CenterY, PelletGroup.ThreeSpreadWideAimed, 36);
                _pTime[i] = PixelNone;
            }
        }
        bool allDone = true;
        for (int i = 0; i < PillarCount; i++)
        {
            allDone &= _pTime[i] == PixelNone;
        }
        if (allDone)
        {
            PhaseFrame = 0;
        }
    }

    public (int Time, int CenterX) Pillar(int i) => (_pTime[i], _pCenterX[i]);

    /// <summary>
    /// The radius reaches 80 by frame 144; from frame 184 a volley leaves every 16 frames up to
    /// frame 328, ten volleys in all. Each volley sends all four missiles in one direction, which
    /// advances 13 steps per volley, so the volleys cover angles 0 to 117, close to half of a
    /// 256-step turn.
    /// </summary>
    private void PatternHalfcircleMissiles()
    {
        if (PhaseFrame < KeyframeCircles)
        {
            return;
        }
        if (PhaseFrame == KeyframeCircles)
        {
            SquareInit(1);
            _missileAngle = 0;
            _speed = ByRank(40, 45, 50, 55);
            World.Sound.PlaySe(8);
        }
        if (PhaseFrame % 8 == 0)
        {
            SquareSet();
            TurnSquare(-12);
            if (SquareRadius < SealRadius)
            {
                SquareRadius += SquareRadiusStep;
            }
            else if (PhaseFrame > 180 && PhaseFrame % 16 == 8)
            {
                // Integer division gives a magnitude of 4 or 5 before PolarX, and << 4 converts
                // the components to the missile pool's 1/16-pixel units.
                int velocity = _speed / 10;
                int velocityX = AngleMath.PolarX(0, velocity, _missileAngle);
                int velocityY = AngleMath.PolarY(0, velocity, _missileAngle);
                for (int i = 0; i < 4; i++)
                {
                    World.Missiles.Add(
                        _corners[0, i].X, _corners[0, i].Y, velocityX << 4, velocityY << 4);
                }
                World.Sound.PlaySe(6);
                _missileAngle = (_missileAngle + 13) & 255;
            }
            SquareSet();
        }
        if (PhaseFrame > 340)
        {
            SquareDeactivate();
            PhaseFrame = 0;
        }
    }

    /// <summary>
    /// The square and the pellet angle turn together, -12 steps per tick up to frame 270 and +12
    /// after. From frame 184 to 368 every 8th frame all four corners fire a pellet at one shared
    /// angle, the first at 116; the pattern ends after frame 370.
    /// </summary>
    private void PatternSlowSpray()
    {
        if (PhaseFrame < KeyframeCircles)
        {
            return;
        }
        if (PhaseFrame == KeyframeCircles)
        {
            SquareInit(1);
            _pelletAngle = 128;
            _speed = ByRank(32, 40, 48, 56);
            World.Sound.PlaySe(8);
        }
        if (PhaseFrame % 8 == 0)
        {
            SquareSet();
            SquareAngle = PhaseFrame > 270
                ? (SquareAngle + 12) & 255
                : (SquareAngle - 12) & 255;
            if (SquareRadius < SealRadius)
            {
                SquareRadius += SquareRadiusStep;
            }
            else if (PhaseFrame > 180)
            {
                _pelletAngle = (PhaseFrame > 270
                    ? _pelletAngle + 12
                    : _pelletAngle - 12) & 255;
                for (int i = 0; i < 4; i++)
                {
                    World.Pellets.AddSingle(
                        _corners[0, i].X, _corners[0, i].Y, _pelletAngle, _speed, PelletMotion.Regular, 0, 0, 0);
                }
                World.Sound.PlaySe(6);
            }
            SquareSet();
        }
        if (PhaseFrame > 370)
        {
            SquareDeactivate();
            PhaseFrame = 0;
        }
    }

    /// <summary>
    /// The square turns only 3 steps per tick and stops growing at 80. Each frame from 181 to 299
    /// calls Spawn on laser slot PhaseFrame % 4 from the matching corner, aimed 2 pixels left of
    /// the player's center x and at Player.Top + 32, so each slot gets a Spawn call every fourth
    /// frame.
    /// </summary>
    private void PatternAimedLasers()
    {
        if (PhaseFrame == KeyframeCircles / 2)
        {
            CastVisible = true;
        }
        if (PhaseFrame < KeyframeCircles)
        {
            return;
        }
        if (PhaseFrame == KeyframeCircles)
        {
            SquareInit(1);
            _speed = ByRank(50, 54, 58, 62);
            World.Sound.PlaySe(8);
        }
        if (PhaseFrame % 8 == 0)
        {
            SquareSet();
            TurnSquare(3);
            if (SquareRadius < SealRadius)
            {
                SquareRadius += SquareRadiusStep;
            }
            SquareSet();
        }
        if (PhaseFrame > 180 && PhaseFrame < 300)
        {
            int which = PhaseFrame % 4;
            World.Lasers[which].Spawn(
                _corners[0, which].X, _corners[0, which].Y,
                PlayerCenterX - 2, Player.Top + 32,
                _speed, 7, 20, 4);
        }
        if (PhaseFrame > 300)
        {
            SquareDeactivate();
            PhaseFrame = 0;
        }
    }

    private void FrameCommon()
    {
        PhaseFrame++;
        InvincibilityFrame++;
    }

    private void NextPhase(int phase)
    {
        Phase = phase;
        PhaseFrame = 0;
        InvincibilityFrame = 0;
        PatternCur = 0;
    }

    /// <summary>
    /// Cycles from 0 to total - 1; with total 4, pattern 3 wraps to 0.
    /// </summary>
    private void PatternNext(int total) => PatternCur = PatternCur == total - 1 ? 0 : PatternCur + 1;

    private void HitUpdate()
    {
        bool prev = OrbPrevInside(8, 88, 8, 120);
        HitCommon(prev, HitScore,
            Left + 16, Top + 48, 96, 48);
    }

    /// <summary>
    /// Phase 1 checks Hp only when a pattern ends, so the current pattern always finishes first.
    /// PatternCur 99 matches no pattern case, so the boss idles until Invincible clears; Phase 2
    /// then puts it at the base position and SpreadIn ends at PhaseFrame 52 before Phase 3. Phase 3
    /// loops its patterns until Hp reaches 0, which clears non-cloud pellets, missiles and five
    /// laser slots and sets Defeated.
    /// </summary>
    public override void Update()
    {
        World.Missiles.Update();
        World.Particles.Update(ParticleOrigin.TopRight);
        if (Phase == 1)
        {
            FrameCommon();
            switch (PatternCur)
            {
                case 0:
                    PatternAimedThenStatic();
                    break;
                case 1:
                    PatternAimedMissiles();
                    break;
                case 2:
                    PatternTwoSquares();
                    break;
                case 3:
                    PatternHop();
                    break;
            }
            if (PhaseFrame == 0)
            {
                PatternNext(4);
                if (Hp <= HpPhase1End)
                {
                    PatternCur = 99;
                }
            }
            HitUpdate();
            if (PatternCur == 99 && !Invincible)
            {
                _spreadInInterval = 4;
                _spreadInSpeed = 8;
                Left = BaseLeft;
                Top = BaseTop;
                NextPhase(2);
            }
        }
        else if (Phase == 2)
        {
            FrameCommon();
            SpreadIn(BaseLeft, BaseTop);
            if (PhaseFrame == 0)
            {
                NextPhase(3);
            }
        }
        else if (Phase == 3)
        {
            FrameCommon();
            switch (PatternCur)
            {
                case 0:
                    PatternPillars();
                    break;
                case 1:
                    PatternHalfcircleMissiles();
                    break;
                case 2:
                    PatternSlowSpray();
                    break;
                case 3:
                    PatternAimedLasers();
                    break;
            }
            if (PhaseFrame == 0)
            {
                PatternNext(4);
            }
            HitUpdate();
            if (Hp <= HpPhase3End)
            {
                World.Pellets.ResetNonClouds();
                World.Missiles.Reset();
                for (int i = 0; i < 5; i++)
                {
                    World.Lasers.Slots[i].Reset();
                }
                _defeated = true;
            }
        }
    }

    /// <summary>
    /// Fields are added in a fixed order; a new field that affects the simulation has to be added
    /// here too, or two diverging states could hash alike.
    /// </summary>
    public override void Hash(ref StateHasher h)
    {
        h.Add(Phase);
        h.Add(PhaseFrame);
        h.Add(InvincibilityFrame);
        h.Add(Hp);
        h.Add(Invincible);
        h.Add(PatternCur);
        h.Add(Left);
        h.Add(Top);
        h.Add(HitboxOrbInactive);
        h.Add(_defeated);
        h.Add(_spreadInInterval);
        h.Add(_spreadInSpeed);
        h.Add(_hop);
        h.Add(_direction);
        h.Add(_speed);
        h.Add(_targetLeft);
        h.Add(_missileAngle);
        h.Add(_pelletAngle);
        h.Add(SquareAngle);
        h.Add(SquareFlag);
        h.Add(SquareRadius);
        h.Add(_sqCenterX);
        h.Add(_sqCenterY);
        for (int which = 0; which < 2; which++)
        {
            for (int i = 0; i < 4; i++)
            {
                h.Add(_corners[which, i].X);
                h.Add(_corners[which, i].Y);
            }
        }
        for (int i = 0; i < PillarCount; i++)
        {
            h.Add(_pTime[i]);
            h.Add(_pCenterX[i]);
            h.Add(_pBottom[i]);
        }
        h.Add(MeteorActive);
        h.Add(CastVisible);
        h.Add(_entranceStarted);
        h.Add(_entranceWait);
    }
}
