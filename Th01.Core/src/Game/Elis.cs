/*
 * Runs a stage boss: a timed entrance, then a per-frame state machine over phases 1 to 5, plus
 * read-only queries that tell the renderer what to draw. Update dispatches on Phase. Phases 1 and
 * 3 alternate between a teleport to a random spot and a randomly picked pattern. Phases 2 and 4
 * teleport back to the base position, and phase 4 then turns the girl into the bat. Phase 5
 * alternates bat flights with girl patterns, using a rift transformation each way. Each pattern
 * returns its own id while running and 0 (Choose) when done, and resets PhaseFrame to 0, so every
 * step counts frames from its own start. Random draws all come from World.Rng, so the order and
 * number of Irand calls shape every later value, and Hash feeds all of this state to a hasher.
 */
namespace Th01.Core.Game;

// Elis, the Stage 5 boss: a girl form that teleports between attacks and,
// from the last phase on, a bat form that flies around the field.
public sealed class Elis : Boss
{
    public const int GirlW = 128;
    public const int GirlH = 96;
    public const int BatW = 48;
    public const int BatH = 32;
    public const int Id = 14;
    public const int BaseCenterX = 320;
    public const int BaseCenterY = 144;
    public const int BaseLeft = 256;
    public const int BaseTop = 96;
    /// <summary>
    /// Phase 1 ends once Hp falls to 10 and phase 3 once it falls to 6; phase 5 ends when Update
    /// sees Hp at or below 0.
    /// </summary>
    public const int HpTotal = 14;
    public const int HpPhase1End = 10;
    public const int HpPhase3End = 6;
    public const int HpPhase5End = 0;
    public const int HitScore = 7000;
    public const int BatCels = 3;
    public const int BatFramesPerCel = 3;
    /// <summary>
    /// Equals BatCels times BatFramesPerCel: Update switches BatImage at cycle frames 0, 3 and 6,
    /// so each of the 3 bat cels shows for 3 frames.
    /// </summary>
    public const int BatCycleFrames = 9;
    public const int BatSpeedDivisor = 3;
    public const int SphereW = 32;
    public const int SphereH = 32;

    // Girl cels.
    public const int CStill = 0;
    public const int CHand = 1;
    public const int CWave1 = 2;
    public const int CWave2 = 3;
    public const int CWave3 = 4;

    public const int CPrepare = 0;
    public const int CAttack1 = 1;
    public const int CAttack2 = 2;

    private const int BigCircleRadius = 128;
    private const int SurroundAreaW = 192;
    private const int SurroundAreaH = 128;
    private const int ColWhite = 7;
    /// <summary>
    /// Pattern id meaning "pick the next pattern". In phases 1 and 3 it also triggers a teleport,
    /// and pattern methods return it when they finish.
    /// </summary>
    private const int Choose = 0;
    /// <summary>
    /// Frame window of both transformations. Rifts are reshuffled and the preparation cel is shown
    /// inside it, and the form switches once PhaseFrame passes TransformEnd.
    /// </summary>
    private const int TransformStart = 20;
    private const int TransformEnd = 100;

    // Forms.
    public const int FGirl = 0;
    public const int FBat = 1;

    /// <summary>
    /// 0 while the spheres circle, 1 while the girl appears. _entranceWait counts calls skipped in
    /// stage 0 to slow the early circling.
    /// </summary>
    private int _entranceStage;
    private bool _entranceStarted;
    private int _entranceWait;
    /// <summary>
    /// FGirl or FBat. Only the end of phase 4 and Phase5 change it, and HitUpdate, GirlPose and
    /// Rifts branch on it.
    /// </summary>
    public int Form;
    /// <summary>
    /// Current pattern id in phases 1 and 3, with 0 meaning choose. During phase 4 it instead holds
    /// the form returned by TransformGirlToBat.
    /// </summary>
    private int _cur;
    private bool _teleportDone;
    private int _batVx;
    private int _batVy;
    /// <summary>
    /// Cycles 0, 1, 2 so that BatLockedMove applies the velocity on only one call in three.
    /// </summary>
    private int _batLock;
    public int BatLeft;
    public int BatTop;
    public int BatImage;
    private bool _defeated;
    /// <summary>
    /// Rank-dependent parameter of the running pattern, such as laser speed argument, spread width,
    /// pellet group or fire interval. It is set on the pattern's first active frame and reused
    /// until the pattern ends.
    /// </summary>
    private int _state;
    private int _lasersDirection;
    private int _ringsAngle;
    private int _ringsFrame;
    private int _starAngle;
    private int _starFrame;
    private int _safetyFrame;
    private int _safetyTargetLeft;
    private int _safetyAngle;
    private int _fiveAngle;
    private int _fiveFrame;
    /// <summary>
    /// 0 while the star is being summoned. After that it holds the phase 3 pattern's last return
    /// value: its id while running, 0 once done, so the next pattern summons the star again.
    /// </summary>
    private int _phase3Cur;
    /// <summary>
    /// In phase 5: 0 while the current form flies or runs its pattern, 1 while it transforms. Bat
    /// and girl pattern ids are 0 until picked, and _p5GirlSubphase is 0 during the star and 1
    /// during the pattern.
    /// </summary>
    private int _p5Subphase;
    private int _p5BatPattern;
    private int _p5GirlPattern;
    private int _p5GirlSubphase;
    /// <summary>
    /// Arrival threshold for a bat flight, compared with PhaseFrame / 3 in BatFlyRandom.
    /// </summary>
    private int _batTargetFrames;

    /// <summary>
    /// Starts at full Hp with the girl and the bat both at the base position.
    /// </summary>
    public Elis(GameWorld w) : base(w)
    {
        Hp = HpTotal;
        Left = BaseLeft;
        Top = BaseTop;
        BatLeft = BaseLeft;
        BatTop = BaseTop;
    }

    // Image sheets this boss is drawn from (BOSS5.BOS is the main sheet; the
    // casting and transformation cels come from BOSS5_2.BOS).
    public const string GirlSheet = "BOSS5.BOS";
    public const string AttackSheet = "BOSS5_2.BOS";

    // Sphere sprite sizes used by the entrance.
    public const int SphereSmall  = 1;
    public const int SphereMedium = 2;
    public const int SphereLarge  = 3;
    public const int RiftCel      = 4;

    /// <summary>
    /// Five star positions, redrawn or eased by WaveTeleport on every fourth teleport frame.
    /// </summary>
    public readonly int[] StarLeft = new int[5];
    public readonly int[] StarTop  = new int[5];

    public const int EntranceSphereCount = 2;
    /// <summary>
    /// Horizontal spacing between the successive laser targets of the phase 1 laser pattern.
    /// </summary>
    private const int MoveStep = 64;

    // Rift positions of the missile and rift patterns and of both
    // transformations, and the sphere path of the cluster pattern.
    private readonly int[] _riftsMissileL = new int[5];
    private readonly int[] _riftsMissileT = new int[5];
    private readonly int[] _riftsFromL = new int[5];
    private readonly int[] _riftsFromT = new int[5];
    private readonly int[] _riftsGirlToBatL = new int[5];
    private readonly int[] _riftsGirlToBatT = new int[5];
    private readonly int[] _riftsBatToGirlL = new int[5];
    private readonly int[] _riftsBatToGirlT = new int[5];
    /// <summary>
    /// Ten sphere positions of the cluster pattern, one filled every 10 frames up to frame 100 and
    /// burst in the same order afterwards.
    /// </summary>
    private readonly int[] _sphereL = new int[10];
    private readonly int[] _sphereT = new int[10];

    public override IReadOnlyList<int> FlashColors { get; } = [3, 6, 8, 2];

    public override int Width => GirlW;
    public override int Height => GirlH;
    public override bool Defeated => _defeated;
    public override int HpFirstRedWhite => HpPhase3End;
    public override int HpFirstWhite => HpPhase1End;

    /// <summary>
    /// Uses the orb's center row y = Top + 16 and takes the larger of y + 1 and 400 - y. For
    /// example, orb Top 184 gives y 200 and max(201, 200) = 201. That distance is divided by
    /// DefeatLineDistance, and 15 white-in intervals are added.
    /// </summary>
    public override int DefeatTicks() =>
        Math.Max((World.Orb.Top + 16) + 1, 400 - (World.Orb.Top + 16)) / DefeatLineDistance
            + 15 * DefeatWhiteinInterval;

    // Exposed for testing/rendering.
    public int Pattern  { get => _cur; set => _cur = value; }
    public bool TeleportDone { get => _teleportDone; set => _teleportDone = value; }
    public bool IsBat => Form == FBat;
    // True while the girl is mid-teleport: pattern choice in phases 1 and 3,
    // the whole of phase 2, and phase 4 until the teleport is done.
    public bool TeleportInProgress =>
        ((Phase is 1 or 3) && _cur == Choose && !_teleportDone)
        || Phase == 2
        || (Phase == 4 && !_teleportDone);
    // Girl cel for the current teleport frame; -1 hides the girl.
    public int WaveCel
    {
        get
        {
            // The cels mirror around the hidden window. Waves 1, 2, 3 cover frames 20 to 43, the
            // girl is hidden for 44 to 51, and waves 3, 2, 1 cover 52 to 75. WaveTeleport moves
            // her at frame 52, so she reappears already at the target.
            int t = PhaseFrame;
            if ((t is >= 20 and < 28) || (t is >= 68 and < 76))
            {
                return CWave1;
            }
            if ((t is >= 28 and < 36) || (t is >= 60 and < 68))
            {
                return CWave2;
            }
            if ((t is >= 36 and < 44) || (t is >= 52 and < 60))
            {
                return CWave3;
            }
            if (t is >= 44 and < 52)
            {
                return -1;     // show-girl frame
            }

            return CStill;
        }
    }
    // True while the girl part of the entrance should be shown.
    public bool EntranceGirlVisible => Phase == 0
        && _entranceStage == 1
        && InvincibilityFrame >= 24;

    // The wave drawn under the girl during the entrance.
    public (int Cel, int FrameCount, int X)? EntranceWave
    {
        get
        {
            if (!EntranceGirlVisible)
            {
                return null;
            }
            // Before frame 100 the frame is rounded down to a multiple of 4. Frame 37, for
            // example, gives c = 36 and returns cel 38, frame count 64 and x 216.
            int t = InvincibilityFrame;
            if (t < 100)
            {
                int c = t & ~3;
                return (c + 2, 100 - c, c * 6);
            }
            // Frames 128 and 129 return one fixed wave entry.
            if (t is 128 or 129)
            {
                return (3, 8, 64);
            }

            return null;
        }
    }

    // The two spheres circling in the entrance, then flying out to both sides.
    // `k` is the elapsed interval for each sphere's new screen edge.
    private (int X, int Y) EntranceHead(int sphere, int k)
    {
        // For k <= 0 the sphere sits on a radius-96 circle around (304, 114) and moves 24 angle
        // steps per tick on a 256-step circle. The two spheres are 128 steps apart, so they stay
        // opposite. Stage 1 freezes the tick at 120. Negative k gives earlier ticks for the
        // trails.
        if (k <= 0)
        {
            int tick = (_entranceStage == 0 ? Math.Max(InvincibilityFrame, 1) : 120) + k - 1;
            int ang = (tick * 24 + sphere * 128) & 255;
            return (AngleMath.PolarX(304, 96, ang), AngleMath.PolarY(114, 96, ang));
        }
        // Positive k slides from the k = 0 point by 64 per interval, rightwards for sphere 0 and
        // leftwards for sphere 1. For example, k = 2 moves sphere 1 128 pixels left.
        var first = EntranceHead(sphere, 0);
        return (first.X + k * 64 * (sphere == 0 ? 1 : -1), first.Y);
    }
    public IEnumerable<(int Render, int X, int Y)> EntranceSpheres()
    {
        if (Phase != 0 || !_entranceStarted)
        {
            yield break;
        }
        bool entranceStage = _entranceStage == 1;
        // In stage 1 one interval passes every 4 frames. In stage 0 no interval passes, so the
        // heads stay on the circle.
        int intervals = entranceStage ? InvincibilityFrame / 4 : 0;
        int last = 0;
        // Counts intervals up to the current one, but stops early once sphere 0 (three intervals
        // behind) is past the right edge at 640 and sphere 1 past -32. After that the spheres stop
        // advancing.
        for (int i = 1; i <= intervals; i++)
        {
            last = i;
            var pos = EntranceHead(0, i - 3);
            if (pos.X > 640 && EntranceHead(1, i - 3).X < -32)
            {
                break;
            }
        }
        bool slide = entranceStage;
        int tick = Math.Max(InvincibilityFrame, 1);
        for (int s = 0; s < EntranceSphereCount; s++)
        {
            var head = EntranceHead(s, last);
            yield return (SphereLarge, head.X, head.Y);
            // In stage 0 the medium and small trails are held back for the first one or two ticks,
            // since no earlier circle position exists yet.
            if (slide || tick > 1)
            {
                var trail1 = EntranceHead(s, last - 1);
                yield return (SphereMedium, trail1.X, trail1.Y);
            }
            if (slide || tick > 2)
            {
                var trail2 = EntranceHead(s, last - 2);
                yield return (SphereSmall, trail2.X, trail2.Y);
            }
        }
    }
    /// <summary>
    /// A running teleport takes priority over every phase pose; otherwise the phase and pattern
    /// state pick the cel, and the still cel is the fallback.
    /// </summary>
    public (string Key, int Cel) GirlPose()
    {
        if (TeleportInProgress)
        {
            return (GirlSheet, WaveCel);
        }
        var still = (GirlSheet, CStill);
        var hand = (GirlSheet, CHand);
        switch (Phase)
        {
            case 1:
                // Phase 1: the hand cel is shown from frame 50 on.
                if (_cur == 1 && PhaseFrame is >= 50 and < 150)
                {
                    return hand;
                }
                // Patterns 2 and 3 keep the hand cel from frame 50 until they end and reset
                // PhaseFrame.
                if ((_cur is 2 or 3) && PhaseFrame >= 50)
                {
                    return hand;
                }
                break;
            case 3:
                // In phase 3 the star is being summoned while _phase3Cur is 0; otherwise the
                // attack itself runs.
                if (_cur != Choose)
                {
                    return CastPose(_phase3Cur == 0);
                }
                break;
            case 4:
                // Phase 4: the transformation cel.
                if (PhaseFrame is >= TransformStart and <= TransformEnd)
                {
                    return (AttackSheet, CPrepare);
                }
                break;
            case 5:
                if (Form == FGirl)
                {
                    // While transforming (subphase 1) the girl shows the preparation cel from
                    // TransformStart on. Otherwise she uses the cast pose once a girl pattern has
                    // been picked.
                    if (_p5Subphase == 1)
                    {
                        if (PhaseFrame >= TransformStart)
                        {
                            return (AttackSheet, CPrepare);
                        }
                    }
                    else if (_p5GirlPattern != 0)
                    {
                        return CastPose(_p5GirlSubphase == 0);
                    }
                }
                break;
        }

        return still;

        // While the star is summoned the girl holds the casting cel; during
        // the attack itself she alternates between two attack cels.
        (string Key, int Cel) CastPose(bool star)
        {
            if (!star)
            {
                if (PhaseFrame >= 4)
                {
                    return (AttackSheet, PhaseFrame % 8 < 4 ? CAttack1 : CAttack2);
                }
                return (AttackSheet, CPrepare);
            }
            if (PhaseFrame < 10)
            {
                return still;
            }
            return (AttackSheet, CPrepare);
        }
    }
    // Stars scattered around the girl while a teleport runs.
    public bool StarsShown => TeleportInProgress && PhaseFrame is >= 4 and < 68;

    // Positions from which the 5 rifts fire.
    public IEnumerable<(int X, int Y)> Rifts()
    {
        // Picks the rift arrays of whichever pattern or transformation is running. Each drawing
        // window lies inside the RiftsUpdate range that fills those arrays.
        int[] left = null, top = null;
        bool drawn = false;
        switch (Phase)
        {
            case 1 when _cur == 2:
                left = _riftsMissileL; top = _riftsMissileT;
                drawn = PhaseFrame is >= 60 and < 160;
                break;
            case 3 when _cur == 3 && _phase3Cur == 3:
                left = _riftsFromL; top = _riftsFromT;
                drawn = PhaseFrame is >= 60 and < 200;
                break;
            case 4 when _teleportDone && Form == FGirl:
                left = _riftsGirlToBatL; top = _riftsGirlToBatT;
                drawn = PhaseFrame is >= TransformStart and < TransformEnd;
                break;
            case 5 when _p5Subphase == 1:
                // While still a bat in phase 5, the rifts are those of the bat-to-girl
                // transformation.
                bool into = Form == FBat;
                left = into ? _riftsBatToGirlL : _riftsGirlToBatL;
                top = into ? _riftsBatToGirlT : _riftsGirlToBatT;
                drawn = PhaseFrame is >= TransformStart and < TransformEnd;
                break;
        }
        if (!drawn || left == null || top == null)
        {
            yield break;
        }
        for (int i = 0; i < 5; i++)
        {
            yield return (left[i], top[i]);
        }
    }
    // The spheres of the cluster pattern.
    public IEnumerable<(int L, int T, int C)> PatternSpheres()
    {
        // Only the phase 3 cluster pattern has spheres.
        if (Phase != 3 || _cur != 2 || _phase3Cur != 2)
        {
            yield break;
        }
        int t = PhaseFrame;
        // Spheres placed along the path; the one currently bursting uses cel 4.
        int begin = t > 130 ? (t - 130) / 10 : 0;
        int end = t <= 100 ? t / 10 : 10;
        for (int i = begin; i < end; i++)
        {
            yield return (_sphereL[i], _sphereT[i], 3);
        }
        if (t > 100 && t <= 200)
        {
            int i = (t - 100) / 10 - 1;
            if (i is >= 0 and < 10)
            {
                yield return (_sphereL[i], _sphereT[i], 4);
            }
        }
    }


    // The big circle currently summoned, if any: the pellet ring of phase 1,
    // the star of phases 3 and 5, the ring and the safety circle of phase 5.
    public BigCircle? ActiveCircle(out bool star)
    {
        // The circle's Angle grows toward 64 while it is summoned, and its Frame then counts the
        // hold; the renderer draws from both.
        star = false;
        if (Phase == 1 && _cur == 3
            && PhaseFrame >= 60)
        {
            // The pellet ring is centered on the girl from frame 60 until the pattern ends.
            return new BigCircle(GirlCenterX, GirlCenterY, _ringsAngle,
                _ringsFrame);
        }
        // Covers both star summons: the phase 3 one before a pattern and the phase 5 one before a
        // girl pattern, from frame 10, when StarOfDavid starts.
        if (((Phase == 3 && _cur != Choose
                && _phase3Cur == 0)
            || (Phase == 5 && Form == FGirl
                && _p5Subphase == 0 && _p5GirlPattern != 0
                && _p5GirlSubphase == 0)) && PhaseFrame >= 10)
        {
            // The star flag turns on only after the summon angle has reached 64 and the hold
            // count has reached 10.
            star = _starAngle >= 64 && _starFrame >= 10;
            return new BigCircle(GirlCenterX, GirlCenterY, _starAngle, _starFrame);
        }
        if (Phase == 5 && Form == FGirl
            && _p5Subphase == 0 && _p5GirlSubphase == 1)
        {
            // The ring of the aimed-spreads pattern around the girl, from the start of its summon
            // at frame 60.
            if (_p5GirlPattern == 3 && PhaseFrame >= 60)
            {
                return new BigCircle(GirlCenterX, GirlCenterY, _fiveAngle,
                    _fiveFrame);
            }
            if (_p5GirlPattern == 2 && PhaseFrame >= 60)
            {
                // The safety circle around the player's position at its start.
                if (_safetyFrame is > 0 and <= 200)
                {
                    // Centered 16 pixels right of the player's left edge as stored at frame 60.
                    // Unlike the other circles, it is returned only once its summon has completed
                    // (_safetyFrame 1) and up to frame 200.
                    return new BigCircle(_safetyTargetLeft + 16, PlayerCenterY,
                        _safetyAngle, _safetyFrame);
                }
            }
        }
        return null;
    }
    // The growing hand ring of the phase 1 laser pattern, frames 60..119.
    public (int L, int T, int C)? HandRing =>
        Phase == 1 && _cur == 1
            && PhaseFrame is >= 60 and < 120
            ? (GirlCenterX, Top + 32, 32 + 8 * Math.Max(0, (PhaseFrame - 60) / 2))
            : null;

    // ── Difficulty ───────────────────────────────────────────────────────

    // Picks the value for the current rank.
    private int ByRank(int easy, int normal, int hard, int lunatic) =>
        World.Rank switch
        {
            Rank.Easy => easy,
            Rank.Normal => normal,
            Rank.Hard => hard,
            Rank.Lunatic => lunatic,
            _ => normal,
        };

    // One random draw from the game's generator.
    private int Irand() => World.Rng.Next();

    // The aimed-at player position.
    private int PlayerCenterX => World.Player.Left + 16;
    private static int PlayerCenterY => Player.Top + 16;
    // Center of the girl or bat drawn frame, for the fire/aim origins.
    private int GirlCenterX => Left + GirlW / 2;
    private int GirlCenterY => Top + GirlH / 2;
    private int BatCenterX => BatLeft + BatW / 2;
    private int BatCenterY => BatTop + BatH / 2;
    private int FormCenterX(int form) => form == FGirl ? GirlCenterX : BatCenterX;
    private int FormCenterY(int form) => form == FGirl ? GirlCenterY : BatCenterY;
    // The left eye of the girl drawn frame.
    private int LeftEyeX => Left + 60;
    private int LeftEyeY => Top + 28;

    /// <summary>
    /// For non-negative draws this gives 0 to 511, which keeps the 128-wide girl inside a 640-wide
    /// field. RandomTop gives 64 to 199.
    /// </summary>
    private int RandomLeft() => Irand() % 512;
    private int RandomTop() => 64 + Irand() % 136;
    // A random point in the area surrounding the sprite.
    private int SurroundLeft(int left, int w)
        => left + Irand() % SurroundAreaW - (SurroundAreaW - w) / 2;
    /// <summary>
    /// A 128-tall area starting 32 above the girl's top, or 48 above the bat's top.
    /// </summary>
    private int SurroundTop(int top, bool bat)
        => top + Irand() % SurroundAreaH + (bat ? -48 : -32);

    // ── Entrance and phases ──────────────────────────────────────────────

    public override bool EntranceFrame()
    {
        // The first call marks the entrance as started, updates the missiles once and restarts the
        // frame counter.
        if (!_entranceStarted)
        {
            _entranceStarted = true;
            World.Missiles.Update();
            InvincibilityFrame = 0;
        }
        // Skipped calls make the stage 0 circling slow at first.
        if (_entranceWait > 0)
        {
            _entranceWait--;
            return false;
        }
        if (_entranceStage == 0)
        {
            // The spheres circle slowly at first and speed up.
            InvincibilityFrame++;
            if (InvincibilityFrame < 120)
            {
                // The wait shrinks as the frame rises, so the circling speeds up. Frame 1 waits
                // (119) / 12 = 9 calls, frame 100 waits 1, and from frame 109 on there is no wait.
                _entranceWait = (120 - InvincibilityFrame) / 12;
                return false;
            }
            _entranceStage = 1;
            InvincibilityFrame = 0;
        }
        // Stage 1 lasts 140 frames. On the next call the entrance returns true and phase 1 starts
        // with pattern 1 at once, with no teleport first.
        InvincibilityFrame++;
        if (InvincibilityFrame <= 140)
        {
            return false;
        }
        PhaseFrame = 0;
        InvincibilityFrame = 0;
        Phase = 1;
        HitboxOrbInactive = false;
        _teleportDone = false;
        _cur = 1;
        return true;
    }

    public override void Update()
    {
        GameWorld w = World;
        // Missiles are updated every frame, whatever the phase.
        w.Missiles.Update();
        switch (Phase)
        {
            case 1:
                PhaseFrameCommon(1);
                HitUpdate();
                // PhaseDone also needs _teleportDone, which is true only on the frame a teleport
                // finished, before a pattern is picked. So phases 1 and 3 end right after a
                // teleport.
                if (!Invincible && PhaseDone(HpPhase1End))
                {
                    NextPhase(2, 0);
                }
                break;
            case 2:
                // Teleport back to the base position.
                PhaseFrame++;
                _teleportDone = WaveTeleport(BaseLeft, BaseTop);
                if (_teleportDone)
                {
                    _phase3Cur = 0;
                    // Phase 3 starts directly with pattern 1, and _phase3Cur 0 makes it summon the
                    // star first.
                    NextPhase(3, 1);
                }
                break;
            case 3:
                PhaseFrameCommon(3);
                HitUpdate();
                if (!Invincible && PhaseDone(HpPhase3End))
                {
                    NextPhase(4, 0);
                    Form = FGirl;
                }
                break;
            case 4:
                // Teleport to the base position, then turn into the bat.
                PhaseFrame++;
                // WaveTeleport resets PhaseFrame to 0 when it finishes, so the transformation
                // counts its 20-to-100 window from that point.
                if (!_teleportDone)
                {
                    _teleportDone = WaveTeleport(BaseLeft, BaseTop);
                }
                else
                {
                    // Here _cur holds the form returned by the transformation. So `_cur == FBat`
                    // below means the bat has appeared.
                    _cur = TransformGirlToBat();
                }
                if (_cur == FBat)
                {
                    // Phase 5 starts as a bat flight, with every subphase and pattern id cleared.
                    NextPhase(5, 0);
                    Form = FBat;
                    _p5Subphase = 0;
                    _p5BatPattern = 0;
                    _p5GirlPattern = 0;
                    _p5GirlSubphase = 0;
                }
                break;
            case 5:
                PhaseFrame++;
                InvincibilityFrame++;
                if (Form != FGirl)
                {
                    BatLockedMove(_batVx, _batVy);
                    // PhaseFrame 0 to 2 show cel 0, 3 to 5 cel 1, and 6 to 8 cel 2, then the cycle
                    // repeats.
                    int cycle = PhaseFrame % BatCycleFrames;
                    if (cycle == 0)
                    {
                        BatImage = 0;
                    }
                    else if (cycle == 3)
                    {
                        BatImage = 1;
                    }
                    else if (cycle == 6)
                    {
                        BatImage = 2;
                    }
                }
                Phase5();
                HitUpdate();
                // Defeat clears all missiles and lasers and sets the flag that Defeated reports.
                if (Hp <= 0)
                {
                    w.Missiles.Reset();
                    w.Lasers.ResetAll();
                    _defeated = true;
                }
                break;
        }
        PatternCur = _cur;
    }

    // Runs the current pattern; between patterns, teleports to a random spot
    // and picks the next one.
    private void PhaseFrameCommon(int phaseId)
    {
        // While choosing, the girl first teleports, then picks. A pick of 0 from Phase1 or Phase3
        // means yet another teleport to a new random spot.
        PhaseFrame++;
        InvincibilityFrame++;
        if (_cur != Choose)
        {
            _cur = PhaseFunc(phaseId, _cur);
            return;
        }
        if (!_teleportDone)
        {
            // A new target is drawn on every teleport frame, but only the one drawn on frame 52 is
            // used. The draws still advance the generator every frame.
            int top = RandomTop();
            int left = RandomLeft();
            _teleportDone = WaveTeleport(left, top);
            return;
        }
        _cur = PhaseFunc(phaseId, _cur);
        _teleportDone = false;
    }

    /// <summary>
    /// Hp at or below the phase's end value, checked only on a frame when a teleport has just
    /// finished.
    /// </summary>
    private bool PhaseDone(int endHp) => Hp <= endHp && _teleportDone;

    /// <summary>
    /// Resets the frame counters and teleport flag so that the next phase starts from frame 0 with
    /// the given pattern.
    /// </summary>
    private void NextPhase(int phase, int pattern)
    {
        Phase = phase;
        PhaseFrame = 0;
        InvincibilityFrame = 0;
        _cur = pattern;
        _teleportDone = false;
    }

    private int PhaseFunc(int phaseId, int id) => phaseId == 1 ? Phase1(id) : Phase3(id);

    private void HitUpdate()
    {
        if (Form == FGirl)
        {
            // The girl's hit test comes from OrbPrevInside with fixed offsets. HitCommon then gets
            // the hit result, the score and a 64 by 48 area starting 32 pixels in from the girl's
            // corner.
            HitCommon(OrbPrevInside(8, 88, -12, 56), HitScore, Left + 32, Top + 32, 64, 48);
            return;
        }
        Orb orb = World.Orb;
        // The bat is hit when the orb's previous left lies in BatLeft - 16 to BatLeft + 32 and its
        // previous top in BatTop - 16 to BatTop + 16.
        bool hit = BatLeft - 16 <= orb.PrevLeft && BatLeft + 32 >= orb.PrevLeft
            && BatTop - 16 <= orb.PrevTop && BatTop + 16 >= orb.PrevTop;
        HitCommon(hit, HitScore, BatLeft, BatTop, 32, 32);
    }

    // The bat moves on one frame out of three, clamped to the field.
    private void BatLockedMove(int dx, int dy)
    {
        // Sequence per call: lock 0 moves and sets 1, 1 becomes 2, and 2 resets to 0. Left is
        // clamped to 0 to 736 and top to 64 to 304.
        if (_batLock == 0)
        {
            BatLeft = Math.Min(Math.Max(BatLeft + dx, 0), 736);
            BatTop = Math.Min(Math.Max(BatTop + dy, 64), 304);
            _batLock = 1;
            return;
        }
        if (_batLock >= 2)
        {
            _batLock = 0;
            return;
        }
        _batLock++;
    }

    // Fades the girl out, moves her at frame 52 and fades her in again, with
    // stars scattered around her. Returns true once finished.
    private bool WaveTeleport(int targetLeft, int targetTop)
    {
        // The orb hitbox is off at each wave-cel change and at the move on frame 52, and back on
        // at frame 76. The teleport returns true on frame 81 and resets PhaseFrame for whatever
        // follows.
        int t = PhaseFrame;
        if (t is 20 or 28 or 36 or 44 or 60 or 68)
        {
            HitboxOrbInactive = true;
        }
        else if (t == 52)
        {
            HitboxOrbInactive = true;
            Left = targetLeft;
            Top = targetTop;
        }
        else if (t == 76)
        {
            HitboxOrbInactive = false;
        }
        else if (t > 80)
        {
            PhaseFrame = 0;
            return true;
        }
        // Stars change only on every fourth frame.
        if (t % 4 != 0)
        {
            return false;
        }
        for (int i = 0; i < 5; i++)
        {
            // Outside frames 40 to 52 each star jumps to a new random spot around the girl.
            // Inside, it eases a third of the way there: a star at 100 with a new sample at 160
            // moves to 120. At frame 52 the girl has already moved, so stars drift toward her
            // target.
            if (t < 40 || t > 52)
            {
                StarLeft[i] = SurroundLeft(Left, GirlW);
                StarTop[i] = SurroundTop(Top, false);
            }
            else
            {
                StarLeft[i] += (SurroundLeft(Left, GirlW) - StarLeft[i]) / 3;
                StarTop[i] += (SurroundTop(Top, false) - StarTop[i]) / 3;
            }
        }
        return false;
    }

    // Moves the rifts around the girl or bat every 4 frames between `start`
    // and `end`, one rift at a time.
    private void RiftsUpdate(int[] left, int[] top, bool bat, int start, int end, bool randomColor)
    {
        // Acts on every fourth frame within start to end, inclusive.
        if (PhaseFrame < start || PhaseFrame > end || PhaseFrame % 4 != 0)
        {
            return;
        }
        for (int i = 0; i < 5; i++)
        {
            // Rift i moves when PhaseFrame % 16 equals i * 4 % 16: rifts 0 and 4 move at 0, rift 1
            // at 4, rift 2 at 8 and rift 3 at 12. All five move on the start frame.
            if (PhaseFrame % 16 == i * 4 % 16 || PhaseFrame == start)
            {
                left[i] = SurroundLeft(bat ? BatLeft : Left, bat ? BatW : GirlW);
                top[i] = SurroundTop(bat ? BatTop : Top, bat);
            }
            // These draws are discarded; they only advance the generator, one or two per rift, on
            // every active frame before end.
            if (PhaseFrame < end)
            {
                Irand();
                if (randomColor)
                {
                    Irand();
                }
            }
        }
        World.Sound.PlaySe(7);
    }

    /// <summary>
    /// Even frames from start on, the frames on which a summon angle grows by 2.
    /// </summary>
    private bool SummonFrame(int start) => PhaseFrame >= start && PhaseFrame % 2 == 0;

    private int Phase1(int id)
    {
        switch (id)
        {
            case 0:
                // Draws 0 to 3, where 0 means teleport again.
                return Irand() % 4;
            case 1:
                return Pattern11LasersAcross();
            case 2:
                return PatternRandomDownwardsMissiles();
            case 3:
                return PatternPelletsAlongCircle();
            default:
                return 0;
        }
    }

    private int Phase3(int id)
    {
        switch (id)
        {
            case 0:
                return Irand() % 4;
            case 1:
                return StarOfDavidThen(1, PatternCurved5StackRings);
            case 2:
                return StarOfDavidThen(2, PatternClustersFromSpheres);
            case 3:
                return StarOfDavidThen(3, PatternRandomFromRifts);
            default:
                return 0;
        }
    }

    // Summons the star first, then runs the pattern.
    private int StarOfDavidThen(int id, Func<int> func)
    {
        if (_phase3Cur == 0)
        {
            _phase3Cur = StarOfDavid() ? 1 : 0;
            return id;
        }
        return _phase3Cur = func();
    }

    /// <summary>
    /// Clears the counters before frame 5 and again at frame 10. From frame 10 the angle grows 2 on
    /// even frames and reaches 64 at frame 72. The hold count then rises every frame and passes 60
    /// at frame 132, when the star is done and PhaseFrame restarts at 0 for the pattern.
    /// </summary>
    private bool StarOfDavid()
    {
        if (PhaseFrame < 5)
        {
            _starFrame = 0;
            _starAngle = 0;
        }
        if (PhaseFrame < 10)
        {
            return false;
        }
        if (PhaseFrame == 10)
        {
            _starAngle = 0;
            _starFrame = 0;
        }
        if (SummonFrame(10) && _starFrame == 0)
        {
            if (PhaseFrame == 10)
            {
                World.Sound.PlaySe(8);
            }
            _starAngle += 2;
            if (_starAngle >= 64)
            {
                _starFrame = 1;
            }
        }
        else if (_starAngle >= 64)
        {
            _starFrame++;
            if (_starFrame > 60)
            {
                PhaseFrame = 0;
                _starAngle = 0;
                _starFrame = 0;
                return true;
            }
        }
        return false;
    }

    // ── Phase 1 patterns ─────────────────────────────────────────────────

    private int Pattern11LasersAcross()
    {
        // At frame 50 the sweep direction and the rank value passed to each laser are chosen.
        if (PhaseFrame == 50)
        {
            _lasersDirection = Irand() % 2;
            _state = ByRank(50, 55, 60, 65);
        }
        if (PhaseFrame >= 70 && PhaseFrame % 10 == 0)
        {
            // Target x steps 64 per laser: 0, 64 through 640 for direction 0, or 640 down to 0 for
            // direction 1. That gives 11 lasers at frames 70 to 170, each in laser slot PhaseFrame
            // / 10; the pattern ends after the one at the far edge.
            int offset = (PhaseFrame - 70) / 10 * MoveStep;
            int targetX = _lasersDirection == 0 ? offset : 640 - offset;
            World.Lasers[PhaseFrame / 10].Spawn(LeftEyeX, LeftEyeY, targetX, 400, _state, ColWhite, 25, 4);
            World.Sound.PlaySe(6);
            if ((_lasersDirection == 0 && targetX >= 640) || (_lasersDirection == 1 && targetX <= 0))
            {
                PhaseFrame = 0;
                return 0;
            }
        }
        return 1;
    }

    private int PatternRandomDownwardsMissiles()
    {
        if (PhaseFrame == 50)
        {
            // Spread width in angle steps, by rank.
            _state = ByRank(15, 21, 25, 29);
        }
        if (PhaseFrame > 60 && PhaseFrame % 3 == 0)
        {
            int rift = Irand() % 5;
            // The angle is centered on 64. With Normal's 21, Irand() % 21 - 10 spans -10 to 10, so
            // angles run 54 to 74. The speed-7 velocity is shifted left by 4 (times 16) when the
            // missile is added.
            int angle = (Irand() % _state - (_state - 1) / 2 + 64) & 255;
            int vx = AngleMath.PolarX(0, 7, angle);
            int vy = AngleMath.PolarY(0, 7, angle);
            World.Missiles.Add(_riftsMissileL[rift], _riftsMissileT[rift], vx << 4, vy << 4);
        }
        RiftsUpdate(_riftsMissileL, _riftsMissileT, false, 60, 160, false);
        // Missiles fire until RiftsUpdate's window closes at 160; the pattern ends after frame
        // 170.
        if (PhaseFrame > 170)
        {
            PhaseFrame = 0;
            return 0;
        }
        return 2;
    }

    private int PatternPelletsAlongCircle()
    {
        // The summon angle grows from frame 60 and reaches 64 at frame 122. The circle then holds
        // for 40 frames, after which the ring fires and the pattern ends.
        if (PhaseFrame < 10)
        {
            _ringsFrame = 0;
        }
        if (PhaseFrame == 50)
        {
            _ringsAngle = 0;
            _state = ByRank(12, 29, 23, 28);
        }
        if (SummonFrame(60) && _ringsFrame == 0)
        {
            if (PhaseFrame == 60)
            {
                World.Sound.PlaySe(8);
            }
            _ringsAngle += 2;
            if (_ringsAngle >= 64)
            {
                _ringsFrame = 1;
            }
        }
        else if (_ringsFrame != 0 && _ringsFrame < 40)
        {
            _ringsFrame++;
        }
        else if (_ringsFrame != 0)
        {
            _ringsAngle = 0;
            // 32 groups 8 angle steps apart cover the whole 256-step circle at radius 128 around
            // the left eye's x and the girl's center y. _state is used directly as the PelletGroup
            // value.
            for (int i = 0; i < 32; i++)
            {
                int x = AngleMath.PolarX(LeftEyeX, BigCircleRadius, _ringsAngle);
                int y = AngleMath.PolarY(GirlCenterY, BigCircleRadius, _ringsAngle);
                World.Pellets.AddGroup(x, y, (PelletGroup)_state, 4);
                _ringsAngle = (_ringsAngle + 8) & 255;
            }
            PhaseFrame = 0;
            _ringsFrame = 0;
            return 0;
        }
        return 3;
    }

    // ── Phase 3 patterns ─────────────────────────────────────────────────

    private void FireRing(int ring, int angleOffset, int speed)
    {
        for (int i = 0; i < ring; i++)
        {
            // Pellets are spaced by 256 / ring steps in integer division. For ring 14 the step is
            // 18, so 14 pellets cover 252 steps.
            World.Pellets.AddSingle(GirlCenterX - 4, GirlCenterY - 4, (256 / ring * i + angleOffset) & 255,
                speed, PelletMotion.Regular, 0, 0, 0);
        }
    }

    private int PatternCurved5StackRings()
    {
        // Five rings at frames 10, 16, 24, 32 and 40, each rotated 2 steps further and faster,
        // from 48 up to 80. The pattern ends after frame 60.
        switch (PhaseFrame)
        {
            case 10:
                _state = ByRank(14, 16, 18, 20);
                FireRing(_state, 0, 48);
                break;
            case 16:
                FireRing(_state, 2, 54);
                break;
            case 24:
                FireRing(_state, 4, 64);
                break;
            case 32:
                FireRing(_state, 6, 72);
                break;
            case 40:
                FireRing(_state, 8, 80);
                break;
            default:
                if (PhaseFrame > 60)
                {
                    PhaseFrame = 0;
                    return 0;
                }
                break;
        }
        return 1;
    }

    private int PatternClustersFromSpheres()
    {
        // Frames 10 to 100 lay sphere step - 1 at step tenths of the way from the girl's center
        // toward x 608 if she is left of the base, or toward 0 otherwise. With Left 100, step 3
        // gives 3 * 50 + 148 = 298.
        if (PhaseFrame <= 100 && PhaseFrame % 10 == 0)
        {
            // Lay out the next sphere along a path to the other side.
            int step = PhaseFrame / 10;
            if (Left < BaseLeft)
            {
                _sphereL[step - 1] = step * ((608 - Left) / 10) + (GirlCenterX - SphereW / 2);
            }
            else
            {
                _sphereL[step - 1] = step * ((0 - Left) / 10) + (GirlCenterX - SphereW / 2);
            }
            int range = 200;
            // Vertically, each step adds a tenth of a new random offset based on 200 to 399 minus
            // Top, so the path wanders.
            _sphereT[step - 1] = step * ((Irand() % range + range - Top) / 10) + (GirlCenterY - SphereH / 2);
        }
        else if (PhaseFrame > 100 && PhaseFrame <= 230 && PhaseFrame % 10 == 0)
        {
            // Frames 110 to 200 burst sphere step - 1. Each burst sends _state pellets at angles 0
            // to 127 and speeds (draw + 24) & 63. The pattern ends after frame 250.
            if (PhaseFrame <= 200)
            {
                // Burst the spheres one after another.
                int step = (PhaseFrame - 100) / 10;
                World.Sound.PlaySe(7);
                _state = ByRank(5, 7, 9, 13);
                for (int i = 0; i < _state; i++)
                {
                    int angle = Irand() & 127;
                    int speed = (Irand() + 24) & 63;
                    World.Pellets.AddSingle(_sphereL[step - 1], _sphereT[step - 1], angle, speed,
                        PelletMotion.Regular, 0, 0, 0);
                }
            }
        }
        else if (PhaseFrame > 250)
        {
            PhaseFrame = 0;
            return 0;
        }
        return 2;
    }

    private int PatternRandomFromRifts()
    {
        if (PhaseFrame == 30)
        {
            // Interval in frames between shots during frames 61 to 119, by rank.
            _state = ByRank(6, 3, 2, 2);
        }
        if (PhaseFrame > 60 && _state > 0 && PhaseFrame % _state == 0 && PhaseFrame < 120)
        {
            int rift = Irand() % 5;
            int angle = (Irand() % 21 + 54) & 255;
            World.Pellets.AddSingle(_riftsFromL[rift], _riftsFromT[rift], angle, 96,
                PelletMotion.Regular, 0, 0, 0);
        }
        else if (PhaseFrame >= 120 && PhaseFrame < 200)
        {
            int rift = Irand() % 5;
            int angle = (Irand() % 21 + 54) & 255;
            // From frame 120 one pellet fires every frame. Its angle is multiplied by half of a
            // spin of plus or minus the frames since 120. At frame 130 with spin 10 and angle 60:
            // 60 * 5 = 300 & 255 = 44.
            int spin = ((Irand() & 1) != 0 ? PhaseFrame - 120 : -(PhaseFrame - 120)) & 255;
            angle = (angle * (spin / 2)) & 255;
            World.Pellets.AddSingle(_riftsFromL[rift], _riftsFromT[rift], angle, 96,
                PelletMotion.Regular, 0, 0, 0);
        }
        RiftsUpdate(_riftsFromL, _riftsFromT, false, 60, 200, false);
        if (PhaseFrame > 220)
        {
            PhaseFrame = 0;
            return 0;
        }
        return 3;
    }

    // ── Transformations ──────────────────────────────────────────────────

    // Returns the form after this frame.
    private int TransformGirlToBat()
    {
        RiftsUpdate(_riftsGirlToBatL, _riftsGirlToBatT, false, TransformStart, TransformEnd, true);
        if (PhaseFrame > TransformEnd)
        {
            BatLeft = Left + 40;
            BatTop = Top + 32;
            BatImage = 0;
            PhaseFrame = 0;
            return FBat;
        }
        return FGirl;
    }

    // Returns the form after this frame.
    private int TransformBatToGirl()
    {
        RiftsUpdate(_riftsBatToGirlL, _riftsBatToGirlT, true, TransformStart, TransformEnd, true);
        if (PhaseFrame > TransformEnd)
        {
            int left = BatCenterX - GirlW / 2;
            int top = BatCenterY - GirlH / 2;
            if (left < 0)
            {
                left = 0;
            }
            else if (left > 512)
            {
                left = 512;
            }
            if (top < 64)
            {
                top = 64;
            }
            Left = left;
            Top = top;
            PhaseFrame = 0;
            return FGirl;
        }
        return FBat;
    }

    // ── Phase 5 ──────────────────────────────────────────────────────────

    private void Phase5()
    {
        // The bat's flight, with its firing, runs until BatFlyRandom reports arrival. Then it
        // transforms into the girl, whose pattern runs until it finishes, and she transforms back
        // into the bat. Each bat flight picks its pattern once, from 1 to 4, and the choice is
        // cleared when the girl appears.
        if (Form == FBat)
        {
            if (_p5Subphase == 0)
            {
                _p5Subphase = BatFlyRandom();
                if (_p5BatPattern == 0)
                {
                    _p5BatPattern = Irand() % 4 + 1;
                }
                switch (_p5BatPattern)
                {
                    case 1:
                        PatternBatSlowSpreads();
                        break;
                    case 2:
                        PatternBatAlternatingNarrowAndWide2Spreads();
                        break;
                    case 3:
                        PatternBatRandomRain();
                        break;
                    case 4:
                        PatternBatAlternating2And3Spreads();
                        break;
                }
                return;
            }
            Form = TransformBatToGirl();
            if (Form == FGirl)
            {
                _p5BatPattern = 0;
                _p5Subphase = 0;
            }
        }
        else
        {
            if (_p5Subphase == 0)
            {
                _p5Subphase = Phase5Girl();
                return;
            }
            Form = TransformGirlToBat();
            if (Form == FBat)
            {
                _p5Subphase = 0;
            }
        }
    }

    // Flies the bat to a random spot far enough away. Returns 1 on arrival.
    private int BatFlyRandom()
    {
        // The first 3 frames keep the bat still.
        if (PhaseFrame < 3)
        {
            _batVx = 0;
            _batVy = 0;
            return 0;
        }
        if (PhaseFrame == 3)
        {
            int targetLeft, targetTop;
            // Redraws while the target is within 128 pixels horizontally and 64 vertically of the
            // bat. Target tops are 96 to 231.
            do
            {
                targetLeft = RandomLeft();
                targetTop = RandomTop() + 32;
            } while (Math.Abs(BatLeft - targetLeft) < 128 && Math.Abs(BatTop - targetTop) < 64);
            int angle = AngleMath.Iatan2(targetTop - BatTop, targetLeft - BatLeft);
            _batVx = AngleMath.PolarX(0, 2, angle);
            _batVy = AngleMath.PolarY(0, 2, angle);
            // One move in three calls makes PhaseFrame / 3 approximate the moves taken. A
            // horizontal distance of 200 gives 100 and arrival at PhaseFrame 300.
            _batTargetFrames = Math.Abs(targetLeft - BatLeft) / 2;
        }
        _batVy += (Irand() % 5 - 2) / 10;
        if (PhaseFrame / 3 >= _batTargetFrames)
        {
            _batVx = 0;
            _batVy = 0;
            PhaseFrame = 0;
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Fires from the center of the given form, 4 pixels up and left.
    /// </summary>
    private void FireGroup(int form, PelletGroup group, int speed) =>
        World.Pellets.AddGroup(FormCenterX(form) - 4, FormCenterY(form) - 4, group, speed);

    private void PatternBatSlowSpreads()
    {
        if (PhaseFrame % 16 != 0)
        {
            return;
        }
        // Fires every 16 frames, with a spread chosen by rank.
        PelletGroup group = World.Rank switch
        {
            Rank.Easy => PelletGroup.ThreeSpreadWideAimed,
            Rank.Normal => PelletGroup.FiveSpreadWideAimed,
            Rank.Hard => PelletGroup.FiveSpreadNarrowAimed,
            _ => PelletGroup.FiveSpreadNarrow,
        };
        FireGroup(FBat, group, 56);
    }

    private void PatternBatAlternatingNarrowAndWide2Spreads()
    {
        if (PhaseFrame % 4 != 0)
        {
            return;
        }
        // Every 4 frames, one draw picks a narrow or a wide 2-spread.
        if ((Irand() & 1) != 0)
        {
            FireGroup(FBat, PelletGroup.TwoSpreadNarrowAimed, 88);
            return;
        }
        FireGroup(FBat, PelletGroup.TwoSpreadWideAimed, 88);
    }

    private void PatternBatAlternating2And3Spreads()
    {
        // In each 50-frame cycle, 2-spreads fire on frames 0, 4 and 8, and 3-spreads on 28 and 32.
        int cycle = PhaseFrame % 50;
        if (cycle < 10 && PhaseFrame % 4 == 0)
        {
            FireGroup(FBat, PelletGroup.TwoSpreadNarrowAimed, 85);
        }
        if (cycle >= 25 && cycle < 35 && PhaseFrame % 4 == 0)
        {
            FireGroup(FBat, PelletGroup.ThreeSpreadNarrowAimed, 85);
        }
    }

    private void PatternBatRandomRain()
    {
        if (PhaseFrame % 4 != 0)
        {
            return;
        }
        // Every 4 frames, one gravity pellet at a random angle of 0 to 255 and speed 2.
        World.Pellets.AddSingle(BatCenterX - 4, BatCenterY - 4, Irand() & 255, 2, PelletMotion.Gravity, 1, 0, 0);
    }

    // Returns 1 once the girl's pattern is over.
    private int Phase5Girl()
    {
        switch (_p5GirlPattern)
        {
            case 0:
                // The pick takes its own frame; the star summon starts on the next call, with
                // PhaseFrame still counting.
                _p5GirlPattern = Irand() % 3 + 1;
                break;
            case 1:
                return StarThenPattern(PatternThreeSymmetric4StacksThenSymmetricArc);
            case 2:
                return StarThenPattern(PatternSafetyCircleAndRainFromTop);
            case 3:
                return StarThenPattern(PatternAimed5SpreadsAndLasersFollowedByRing);
        }
        return 0;
    }

    /// <summary>
    /// Star summon first, then the pattern, which returns true while running. When it ends, the
    /// pattern id is cleared and 1 is returned, so Phase5 starts the girl-to-bat transformation and
    /// the next girl turn summons the star again.
    /// </summary>
    private int StarThenPattern(Func<bool> func)
    {
        if (_p5GirlSubphase == 0)
        {
            _p5GirlSubphase = StarOfDavid() ? 1 : 0;
            return 0;
        }
        _p5GirlSubphase = func() ? 1 : 0;
        if (_p5GirlSubphase == 0)
        {
            _p5GirlPattern = 0;
            return 1;
        }
        return 0;
    }

    private void FireSymmetric(int angleRight, int speed)
    {
        // A pair mirrored about the vertical axis, fired from 4 pixels left and right of the
        // girl's center. For example, angleRight 48 gives 80 on the left and 48 on the right.
        World.Pellets.AddSingle(GirlCenterX - 4 - 4, GirlCenterY - 4 - 4, (128 - angleRight) & 255, speed,
            PelletMotion.Regular, 0, 0, 0);
        World.Pellets.AddSingle(GirlCenterX - 4 + 4, GirlCenterY - 4 - 4, angleRight & 255, speed,
            PelletMotion.Regular, 0, 0, 0);
    }

    private bool PatternThreeSymmetric4StacksThenSymmetricArc()
    {
        if (PhaseFrame == 50)
        {
            // Speeds are (i + _state) * 16, so Normal's 3 gives 48, 64, 80 and 96. Frames 50, 60
            // and 70 fire these stacks at 64, 48/80 and 24/104.
            _state = ByRank(2, 3, 3, 4);
            for (int i = 0; i < 4; i++)
            {
                FireSymmetric(64, (i + _state) * 16);
            }
        }
        else if (PhaseFrame == 60)
        {
            for (int i = 0; i < 4; i++)
            {
                FireSymmetric(48, (i + _state) * 16);
            }
            World.Sound.PlaySe(7);
        }
        else if (PhaseFrame == 70)
        {
            for (int i = 0; i < 4; i++)
            {
                FireSymmetric(24, (i + _state) * 16);
            }
            World.Sound.PlaySe(7);
        }
        else if (PhaseFrame == 80)
        {
            // Frame 80 fires an arc of 10 mirrored pairs at angles 0 to 54 in steps of 6, all at
            // one speed. The pattern ends at frame 120.
            int angle = 0;
            for (int i = 0; i < 10; i++)
            {
                FireSymmetric(angle, (2 + _state) * 16);
                angle += 6;
            }
            World.Sound.PlaySe(7);
        }
        else if (PhaseFrame >= 120)
        {
            PhaseFrame = 0;
            return false;
        }
        return true;
    }

    private bool PatternSafetyCircleAndRainFromTop()
    {
        GameWorld w = World;
        if (PhaseFrame < 10)
        {
            _safetyFrame = 0;
        }
        // The first 60 frames only wait; _safetyFrame is cleared before frame 10.
        if (PhaseFrame < 60)
        {
            return true;
        }
        if (PhaseFrame == 60)
        {
            _state = ByRank(4, 2, 2, 2);
            _safetyAngle = 0;
        }
        // The circle's angle grows from frame 60 and reaches 64 at frame 122. The player's left
        // edge at frame 60 fixes the circle's position.
        if (SummonFrame(60) && _safetyFrame == 0)
        {
            if (PhaseFrame == 60)
            {
                w.Sound.PlaySe(8);
                _safetyTargetLeft = w.Player.Left;
            }
            _safetyAngle += 2;
            if (_safetyAngle >= 64)
            {
                _safetyFrame = 1;
            }
        }
        else if (_safetyFrame != 0 && _safetyFrame < 200)
        {
            _safetyFrame++;
            // Leaving the safety circle hits the player.
            if (!w.PlayerInvincible)
            {
                // The player is hit at Player.Left of target + 104 or more, or target - 128 or
                // less, so safe lefts run from target - 127 to target + 103.
                if (_safetyTargetLeft + 104 <= w.Player.Left || _safetyTargetLeft - 128 >= w.Player.Left)
                {
                    w.PlayerIsHit = true;
                }
            }
            if (w.PlayerIsHit)
            {
                // A hit jumps the count to 200, ending the rain and going on to the final aimed
                // shots.
                _safetyFrame = 200;
            }
            if (PhaseFrame % _state == 0)
            {
                // Rain falls from a random x of 0 to 631 at y 64 every _state frames; Lunatic uses
                // a wide random group.
                w.Pellets.AddGroup(Irand() % 632, 64,
                    w.Rank == Rank.Lunatic ? PelletGroup.OneRandomWide : PelletGroup.One, 72);
            }
            if (_safetyFrame > 180 && _safetyFrame % 4 == 0)
            {
                FireGroup(FGirl, PelletGroup.OneAimed, 72);
            }
        }
        else
        {
            // Also reached on odd frames during the summon, which only wait.
            if (_safetyFrame < 200)
            {
                return true;
            }
            // From 200 to 261, aimed shots fire every 8 frames; then all counters reset and the
            // pattern ends.
            _safetyFrame++;
            if (_safetyFrame % 8 == 0)
            {
                w.Pellets.AddGroup(Left + 64 - 4, Top + 48 - 4, PelletGroup.OneAimed, 72);
            }
            if (_safetyFrame > 260)
            {
                PhaseFrame = 0;
                _safetyFrame = 0;
                _safetyAngle = 0;
                return false;
            }
        }
        return true;
    }

    private bool PatternAimed5SpreadsAndLasersFollowedByRing()
    {
        GameWorld w = World;
        // The first 50 frames only wait.
        if (PhaseFrame < 50)
        {
            return true;
        }
        if (PhaseFrame == 50)
        {
            _fiveAngle = 0;
            _state = ByRank(40, 30, 20, 15);
        }
        // Same summon and 40-frame hold as the phase 1 ring, but centered on the girl's x and the
        // left eye's y; the ring's firing frame ends the pattern.
        if (SummonFrame(60) && _fiveFrame == 0)
        {
            if (PhaseFrame == 60)
            {
                w.Sound.PlaySe(8);
            }
            _fiveAngle += 2;
            if (_fiveAngle >= 64)
            {
                _fiveFrame = 1;
            }
        }
        else if (_fiveFrame != 0 && _fiveFrame < 40)
        {
            _fiveFrame++;
        }
        else if (_fiveFrame != 0)
        {
            _fiveAngle = 0;
            for (int i = 0; i < 32; i++)
            {
                int x = AngleMath.PolarX(GirlCenterX, BigCircleRadius, _fiveAngle);
                int y = AngleMath.PolarY(LeftEyeY, BigCircleRadius, _fiveAngle);
                w.Pellets.AddGroup(x, y, PelletGroup.One, 64);
                _fiveAngle = (_fiveAngle + 8) & 255;
            }
            PhaseFrame = 0;
            _fiveFrame = 0;
            return false;
        }
        // Until that final frame, two wide aimed 5-spreads fire from 40 pixels either side of
        // center every _state frames. A laser toward the player fires every 2 * _state frames in
        // slot PhaseFrame / 10.
        if (PhaseFrame % _state == 0)
        {
            w.Pellets.AddGroup(GirlCenterX - 40 - 4, GirlCenterY - 4 - 4, PelletGroup.FiveSpreadWideAimed, 64);
            w.Pellets.AddGroup(GirlCenterX + 40 - 4, GirlCenterY - 4 - 4, PelletGroup.FiveSpreadWideAimed, 64);
        }
        if (PhaseFrame % (_state * 2) == 0)
        {
            w.Lasers[PhaseFrame / 10].Spawn(GirlCenterX - 4, LeftEyeY, w.Player.Left, Player.Top + 32,
                50, ColWhite, 20, 8);
            w.Sound.PlaySe(6);
        }
        return true;
    }

    /// <summary>
    /// Every field that affects play is added in a fixed order, including all rift, star and sphere
    /// arrays; state left out here is not reflected in the hash.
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
        h.Add(_entranceStage);
        h.Add(_entranceStarted);
        h.Add(_entranceWait);
        h.Add(Form);
        h.Add(_cur);
        h.Add(_teleportDone);
        h.Add(_batVx);
        h.Add(_batVy);
        h.Add(_batLock);
        h.Add(BatLeft);
        h.Add(BatTop);
        h.Add(BatImage);
        h.Add(_state);
        h.Add(_lasersDirection);
        h.Add(_ringsAngle);
        h.Add(_ringsFrame);
        h.Add(_starAngle);
        h.Add(_starFrame);
        h.Add(_safetyFrame);
        h.Add(_safetyTargetLeft);
        h.Add(_safetyAngle);
        h.Add(_fiveAngle);
        h.Add(_fiveFrame);
        h.Add(_phase3Cur);
        h.Add(_p5Subphase);
        h.Add(_p5BatPattern);
        h.Add(_p5GirlPattern);
        h.Add(_p5GirlSubphase);
        h.Add(_batTargetFrames);
        for (int i = 0; i < 5; i++)
        {
            h.Add(StarLeft[i]);
            h.Add(StarTop[i]);
            h.Add(_riftsMissileL[i]);
            h.Add(_riftsMissileT[i]);
            h.Add(_riftsFromL[i]);
            h.Add(_riftsFromT[i]);
            h.Add(_riftsGirlToBatL[i]);
            h.Add(_riftsGirlToBatT[i]);
            h.Add(_riftsBatToGirlL[i]);
            h.Add(_riftsBatToGirlT[i]);
        }
        for (int i = 0; i < 10; i++)
        {
            h.Add(_sphereL[i]);
            h.Add(_sphereT[i]);
        }
    }

    /// <summary>
    /// Center of a summoned circle, its summon angle (growing to 64) and its hold frame (0 while
    /// summoning).
    /// </summary>
    public readonly record struct BigCircle(int CenterX, int CenterY, int Angle, int Frame);
}
