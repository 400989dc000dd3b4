namespace Th01.Core.Game;

/// <summary>
/// The Sin-Gyoku boss: the rotating Palm Sphere and the switching human form.
/// The core is 96x96.
/// </summary>
public sealed class SinGyoku : Boss
{
    public const int W = 96;
    public const int H = 96;
    public const int BaseCenterX = 320;
    public const int BaseCenterY = 144;
    /// <summary>
    /// 320 - 48 = 272 and 144 - 48 = 96. The slam's rise ends back near BaseTop.
    /// </summary>
    public const int BaseLeft = BaseCenterX - W / 2;
    public const int BaseTop = BaseCenterY - H / 2;

    public const int HpTotal = 8;
    public const int HpPhase1End = 6;
    public const int HpPhase2End = 0;
    public const int HitScore = 3000;
    public const int EntranceFrames = 200;
    public const int SphereCels = 8;

    private const int PixelNone = -999;

    // Pattern thresholds: attack1 at 135, the external pattern after 140,
    // attack2 at 160, person still at 185.
    private const int TkfStart = 100;
    private const int TkfToPerson = 105;
    private const int TkfToPersonRerender = 110;
    private const int TkfToPersonDone = 115;
    private const int TkfPersonAttack1 = 135;
    private const int TkfExternalPatternStart = 140;
    private const int TkfPersonAttack2 = 160;
    private const int TkfPersonStill = 185;
    private const int TkfExternalPatternDone = 220;
    private const int TkfToSphere = 240;
    private const int TkfToSphereDone = 250;
    private const int TkfDone = 260;

    // Person cels: 0..2 the woman, 3 and up the man.
    private const int CWomanStill = 0;
    private const int CWomanAttack1 = 1;
    private const int CWomanAttack2 = 2;
    private const int CManStill = 3;
    private const int CManAttack = 4;

    private const int CPersonForm = 3;
    private const int FormWoman = 0;
    private const int FormMan = 1;

    public override System.Collections.Generic.IReadOnlyList<int> FlashColors { get; } = [13];

    private readonly GameWorld _w;

    public int SphereImage;
    public int PersonImage;
    private int _direction;
    private int _angle;
    private int _pelletCount;
    private int _velX;
    private int _velY;
    private int _entranceInterval = 18;

    public SinGyoku(GameWorld w) : base(w)
    {
        _w = w;
        Hp = HpTotal;
        Left = BaseLeft;
        Top = BaseTop;
    }

    public override int Width => W;
    public override int Height => H;
    public override bool HasRouteSelect => true;

    public override int DefeatTicks()
    {
        // Takes the larger distance from the core's center row to either edge of the 400-px
        // screen, plus 240. With Top 96, cy is 144, giving max(145, 256) + 240 = 496 ticks.
        int cy = Top + H / 2;
        return System.Math.Max(cy + 1, 400 - cy) + 240;
    }

    public override bool Defeated => Phase == 8;

    public override int DefeatLineDistance => 1;
    public override int DefeatWhiteoutInterval => 15;
    public override int DefeatWhiteinInterval => 15;
    public override bool DefeatFromBossCenter => true;

    /// <summary>Whether the person occupies the core (form-switch frames).</summary>
    public bool PersonVisible =>
        Phase == 2 && PatternCur != 4
            && PhaseFrame >= TkfToPersonDone && PhaseFrame < TkfToSphere;

    /// <summary>Whether the blink overlay draws instead of the core.</summary>
    public bool Flashing =>
        Phase == 2 && PatternCur != 4
            && (PhaseFrame is >= TkfStart and < TkfToPersonDone
                || PhaseFrame is >= TkfToSphere and < TkfDone);

    /// <summary>
    /// The blink sphere cel: one past <see cref="Form"/> during either
    /// switch window, else 0.
    /// </summary>
    public int FlashCel =>
        PhaseFrame is >= TkfToPerson and < TkfToPersonDone
            || PhaseFrame is >= TkfToSphere and < TkfToSphereDone ? Form + 1
        : 0;

    /// <summary>The person cel, clamped to the man's attack cel.</summary>
    public int PersonCel => System.Math.Min(PersonImage, CManAttack);

    /// <summary>The human form (0 woman, 1 man).</summary>
    public int Form => PatternCur switch
    {
        1 or 3 => FormMan,
        _ => FormWoman,
    };

    /// <summary>
    /// Any rank outside the four falls back to the normal value.
    /// </summary>
    private int ByRank(int easy, int normal, int hard, int lunatic) => _w.Rank switch
    {
        Rank.Easy => easy,
        Rank.Normal => normal,
        Rank.Hard => hard,
        Rank.Lunatic => lunatic,
        _ => normal,
    };

    public override bool EntranceFrame()
    {
        if (PhaseFrame == 0)
        {
            Left = BaseLeft;
            Top = BaseTop;
            _entranceInterval = 18;
        }

        PhaseFrame++;
        // The interval shrinks by 2 after each turn, so turns fall at frames 18, 32, 42, 48 and so
        // on. The interval holds at 1 once it would reach 0.
        if (PhaseFrame % _entranceInterval == 0)
        {
            SphereRotate(1, 1);
            _entranceInterval -= 2;
            if (_entranceInterval <= 0)
                _entranceInterval = 1;
        }

        if (PhaseFrame < EntranceFrames)
            return false;

        // After 200 frames the fight starts in phase 1 with the spray pattern.
        Phase = 1;
        PatternCur = 0;
        Invincible = false;
        PhaseFrame = 0;
        HitboxOrbInactive = false;
        InvincibilityFrame = 0;
        return true;
    }

    /// <summary>
    /// Rotates the Palm Sphere by <paramref name="celDelta"/> cels every
    /// <paramref name="interval"/> frames, wrapping around.
    /// </summary>
    private void SphereRotate(int interval, int celDelta)
    {
        // interval must be non-zero. Both -1 and 1 pass on every frame.
        if (PhaseFrame % interval != 0)
            return;
        // The sbyte cast keeps the sum signed, and the cel then wraps 8 to 0 and -1 to 7.
        int cel = (sbyte)(SphereImage + celDelta);
        if (cel > SphereCels - 1)
            cel = 0;
        else if (cel < 0)
            cel = SphereCels - 1;
        SphereImage = cel;
    }

    /// <summary>
    /// The accelerating rotation before an attack: cel 0 before frame 50,
    /// then a stagger that speeds up until frame 100.
    /// </summary>
    private void SphereAccelerateRotation(int celDelta)
    {
        if (PhaseFrame < 50)
        {
            SphereImage = 0;
            return;
        }
        if (PhaseFrame == 50)
            _w.Sound.PlaySe(8);

        // Only multiples of 4 pass, so the listed frames 50, 74, 78 and 82 never turn the sphere.
        // Turns fall at 60, 68, 84, 88, 92 and 96.
        if (PhaseFrame < TkfStart && PhaseFrame % 4 == 0
            && (PhaseFrame is 50 or 60 or 68 or 74 or 78 or 82 || PhaseFrame > 82))
        {
            SphereRotate(1, celDelta);
        }
    }

    /// <summary>
    /// Moves the sphere, clamping x to [0, 544], and rotates it every other
    /// frame.
    /// </summary>
    private void SphereMoveRotate(int dx, int dy, int interval = 1, int celDelta = 1)
    {
        int top = Top + dy;
        // 544 = 640 - W keeps the 96-px core on screen. y is not clamped.
        int left = System.Math.Min(System.Math.Max(Left + dx, 0), 544);
        Left = left;
        Top = top;
        // Moving turns the sphere on even frames only.
        if (PhaseFrame % 2 == 0)
            SphereRotate(interval, celDelta);
    }

    public override void Update()
    {
        if (Phase == 1)
        {
            FrameCommon();
            if (PatternCur == 0)
                PatternHalfcircleSprayDownwards();
            else if (PatternCur == 1)
                PatternSlam();

            // A pattern ends by resetting PhaseFrame to 0, so phase 1 alternates spray and slam.
            if (PhaseFrame == 0)
                PatternCur = PatternCur == 1 ? 0 : PatternCur + 1;

            HitUpdate();
            // Checked after the pattern switch, so phase 2 never starts during a slam. It can
            // start mid-spray.
            if (Hp <= HpPhase1End && !Invincible && PatternCur != 1)
            {
                Phase = 2;
                PatternCur = 0;
                PhaseFrame = 0;
                InvincibilityFrame = 0;
            }
        }
        else if (Phase == 2)
        {
            FrameCommon();
            switch (PatternCur)
            {
                case 0: PatternChasing(); break;
                case 1: PatternRandomDownwards(); break;
                case 2: PatternCrossing(); break;
                case 3: PatternRandomSling(); break;
                case 4: PatternSlam(); break;
            }

            if (PhaseFrame == 0)
                PatternCur = PatternCur == 4 ? _w.Rng.Next() % 4 : 4;

            HitUpdate();
            if (Hp <= HpPhase2End)
            {
                Phase = 8;
                // Phase 8 is the state that Defeated reports.
                _w.Sound.PlaySe(5);
                PhaseFrame = 0;
            }
        }
    }

    private void FrameCommon()
    {
        PhaseFrame++;
        InvincibilityFrame++;
    }

    private bool HitTestOrb() => OrbPrevInside(0, 64, 0, 64);

    /// <summary>
    /// Passes a box that starts 16 px right of Left and 32 px below Top, and is 96 wide and 48
    /// tall.
    /// </summary>
    private void HitUpdate() =>
        HitCommon(HitTestOrb(), HitScore, Left + 16, Top + 32, W, H / 2);

    // The spray rotates the sphere and fires a half-circle of pellets.

    private void PatternHalfcircleSprayDownwards()
    {
        // The direction is fixed once, at frame 10, before the volley starts at frame 100.
        if (PhaseFrame == 10)
            _direction = _w.Rng.Next() % 2 == 1 ? 1 : -1;

        if (PhaseFrame < TkfStart)
        {
            SphereAccelerateRotation(_direction);
            return;
        }

        if (PhaseFrame == TkfStart)
        {
            _pelletCount = ByRank(10, 15, 20, 30);
            _angle = _direction == -1 ? 0 : 128;
        }

        if (PhaseFrame < TkfPersonAttack2)
        {
            // The interval is _direction, and any value % 1 or % -1 is 0, so this turns one cel
            // forward every frame.
            SphereRotate(_direction, 1);
            // 10, 15, 20 or 30 pellets give intervals of 6, 4, 3 and 2 frames.
            if (PhaseFrame % (60 / _pelletCount) == 0)
            {
                _w.Pellets.AddSingle(CenterX - 4, CenterY - 4, _angle & 255, 50,
                    PelletMotion.Regular, 0, 0, 0);
                // & binds after -, so the whole difference wraps to 0..255. With 10 pellets each
                // step is 12: it is subtracted for direction 1, and added for -1 because -128 / 10
                // truncates to -12.
                _angle = _angle - _direction * 128 / _pelletCount & 255;
            }
        }
        else
        {
            // Frame 160 ends the spray.
            PhaseFrame = 0;
        }
    }

    // The slam flies toward the player's position captured at frame 100, then
    // rises back at 4 px/frame to the base height.

    private void PatternSlam()
    {
        var w = _w;

        if (PhaseFrame < TkfStart)
        {
            SphereAccelerateRotation(1);
            return;
        }

        if (PhaseFrame == TkfStart)
        {
            int speed = ByRank(4, 4, 5, 6);
            // The aim starts from the core center shifted 16 px up and left, toward the player's
            // current left and Player.Top.
            int centerX = CenterX - 16;
            int centerY = CenterY - 16;
            int angle = AngleMath.Iatan2(
                Player.Top - centerY, w.Player.Left - centerX);
            _velX = AngleMath.PolarX(0, speed, angle);
            _velY = AngleMath.PolarY(0, speed, angle);
        }

        // _velX 999 marks the rising leg, and _velY going from -4 to 0 marks the rise and its end.
        if (_velX != 999)
        {
            SphereMoveRotate(_velX, _velY);
            // Past y 304 the dive turns into a 4 px/frame rise, which lasts until Top is above
            // BaseTop.
            if (Top > 304)
            {
                _velX = 999;
                _velY = -4;
            }
        }
        else if (_velY == -4)
        {
            SphereMoveRotate(0, _velY);
            if (Top < BaseTop)
                _velY = 0;
        }
        else
        {
            // Ending the pattern resets PhaseFrame, which Update uses to switch patterns.
            PhaseFrame = 0;
        }

        // From frame 100 on, a hit needs the player's left within Left..Left+64 and the core's
        // bottom (Top + H) at or below Player.Top.
        if (!w.PlayerInvincible
            && Left <= w.Player.Left && Left + 64 >= w.Player.Left
            && Top >= Player.Top - H)
        {
            w.PlayerIsHit = true;
        }
    }

    // Each pattern plays the transform animation around its shot frames; the
    // form offsets the person cels by three.

    private void Transform(int form, System.Action? onAttack1 = null,
        System.Action? onAttack2 = null, System.Action? onStill = null)
    {
        // The man's cels sit 3 above the woman's, so his attacks map to 4 and 5, and PersonCel
        // shows 5 as 4.
        int off = CPersonForm * form;

        if (PhaseFrame < TkfStart)
        {
            SphereAccelerateRotation(1);
            return;
        }
        // Only one event fires per frame: attacks at 135 and 160, still at 185, the still cel from
        // 115, and the reset at 260.
        if (PhaseFrame == TkfPersonAttack1)
        {
            PersonImage = CWomanAttack1 + off;
            onAttack1?.Invoke();
        }
        else if (PhaseFrame == TkfPersonAttack2)
        {
            PersonImage = CWomanAttack2 + off;
            onAttack2?.Invoke();
        }
        else if (PhaseFrame == TkfPersonStill)
        {
            PersonImage = CWomanStill + off;
            onStill?.Invoke();
        }
        else if (PhaseFrame == TkfToPersonDone)
        {
            PersonImage = CWomanStill + off;
        }
        else if (PhaseFrame == TkfDone)
        {
            SphereImage = 0;
            PhaseFrame = 0;
        }
    }

    // 0 Chasing (woman): two chase pellets every 8 frames after 140 up to 220.

    private void PatternChasing()
    {
        Transform(FormWoman);
        // Fires at 144, 152, ... 216, which makes ten volleys.
        if (PhaseFrame > TkfExternalPatternStart && PhaseFrame % 8 == 0
            && PhaseFrame <= TkfExternalPatternDone)
        {
            FireChasingPellets();
        }
    }

    // 2 Crossing (woman): two pellets from the core's sides every 8 frames
    // after 140.

    private void PatternCrossing()
    {
        Transform(FormWoman);
        // Runs until Transform resets at 260, giving volleys at 144 through 256, fifteen in all.
        if (PhaseFrame > TkfExternalPatternStart && PhaseFrame % 8 == 0)
            FireCrossingPellets();
    }

    // 1 Random downwards (man): ten pellets at each attack frame.

    private void PatternRandomDownwards()
    {
        Transform(FormMan,
            onAttack1: FireRandomDownwardsPellets,
            onAttack2: FireRandomDownwardsPellets,
            onStill: FireRandomDownwardsPellets);
    }

    // 3 Random sling (man): ten aimed pellets from random core points at each
    // attack frame.

    private void PatternRandomSling()
    {
        Transform(FormMan,
            onAttack1: FireRandomSlingPellets,
            onAttack2: FireRandomSlingPellets,
            onStill: FireRandomSlingPellets);
    }

    /// <summary>
    /// Pattern 0: two chasing pellets from the core center.
    /// </summary>
    private void FireChasingPellets()
    {
        int speed = ByRank(55, 58, 62, 65);

        _w.Pellets.AddSingle(CenterX - 4, CenterY - 4, -16, 16, PelletMotion.Chase,
            speed, 0, 0);
        _w.Pellets.AddSingle(CenterX - 4, CenterY - 4, 144, 16, PelletMotion.Chase,
            speed, 0, 0);
    }

    /// <summary>
    /// Pattern 2: two pellets from either side of the core.
    /// </summary>
    private void FireCrossingPellets()
    {
        int speed = ByRank(60, 70, 75, 80);

        _w.Pellets.AddSingle(Left + 16 - 4, CenterY - 4, 48, speed,
            PelletMotion.Regular, 0, 0, 0);
        _w.Pellets.AddSingle(Left + W - 16 - 4, CenterY - 4, 80, speed,
            PelletMotion.Regular, 0, 0, 0);
    }

    /// <summary>
    /// Pattern 1: ten pellets from the core center at random downward angles.
    /// </summary>
    private void FireRandomDownwardsPellets()
    {
        int speed = ByRank(48, 54, 60, 66);

        for (int i = 0; i < 10; i++)
        {
            // Angles fall in 0..127.
            int angle = _w.Rng.Next() % 128;
            _w.Pellets.AddSingle(CenterX - 4, CenterY - 4, angle, speed,
                PelletMotion.Regular, 0, 0, 0);
        }
    }

    /// <summary>
    /// Pattern 3: ten pellets spawned on random core points, aimed at the
    /// player.
    /// </summary>
    private void FireRandomSlingPellets()
    {
        int speed = ByRank(48, 64, 80, 96);

        for (int i = 0; i < 10; i++)
        {
            // Spawn points fall anywhere inside the 96x96 core square.
            int left = _w.Rng.Next() % W;
            int top = _w.Rng.Next() % H;
            _w.Pellets.AddSingle(Left + left, Top + top, 0, 0, PelletMotion.SlingAimed,
                speed, 0, 0);
        }
    }

    public override void Hash(ref StateHasher h)
    {
        // Field order is part of the replay hash.
        h.Add(Phase);
        h.Add(PhaseFrame);
        h.Add(InvincibilityFrame);
        h.Add(Hp);
        h.Add(Invincible);
        h.Add(PatternCur);
        h.Add(Left);
        h.Add(Top);
        h.Add(SphereImage);
        h.Add(PersonImage);
        h.Add(HitboxOrbInactive);
        h.Add(_direction);
        h.Add(_angle);
        h.Add(_pelletCount);
        h.Add(_velX);
        h.Add(_velY);
        h.Add(_entranceInterval);
    }
}
