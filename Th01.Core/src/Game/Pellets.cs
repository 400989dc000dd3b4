/*
 * Keeps a pool of 100 enemy pellets in parallel arrays indexed by slot, with positions and
 * velocities in sixteenths of a pixel. AddGroup and AddSingle claim slots that are neither moving
 * nor showing a spawn cloud. A clouded slot starts moving eight updates later. Each Update flips
 * the interlace field and advances clouds. It then steers single pellets with special motion, caps
 * and moves every pellet, and removes those hit by shots or off the field. After that it calls
 * Shots.Update and tests each pellet against shots, the orb, the deflect box and the player. Speed
 * scales with rank and with the shared world value PelletSpeed.
 */
using Th01.Core.Graphics;

namespace Th01.Core.Game;

public sealed class Pellets
{
    public const int Count = 100;
    public const int W = 8, H = 8;
    /// <summary>
    /// 128 sixteenths is 8 pixels per frame.
    /// </summary>
    private const int VelocityMax = 128, DestroyScore = 10, DecayFrames = 20, SpeedMultiplier = 40;
    /// <summary>
    /// Bounds for the shared PelletSpeed: SpeedRaise caps it at the top and SpeedLower floors it at
    /// the bottom.
    /// </summary>
    public const int SpeedLowerMin = -15, SpeedRaiseMax = 20;
    /// <summary>Width and height of the box around a deflecting player that turns pellets back.</summary>
    public const int DeflectSize = 48;
    /// <summary>AddGroup spawns nothing whose top is above this.</summary>
    public const int GroupTopMin = 56;
    private readonly GameWorld _w;
    public readonly bool[] Moving = new bool[Count];
    public readonly int[] CurLeft = new int[Count], CurTop = new int[Count];
    public readonly int[] VelX = new int[Count], VelY = new int[Count];
    public readonly PelletGroup[] FromGroup = new PelletGroup[Count];
    public readonly int[] DecayFrame = new int[Count];
    public readonly int[] CloudFrame = new int[Count];
    public readonly int[] CloudLeft = new int[Count], CloudTop = new int[Count];
    public readonly PelletMotion[] Motion = new PelletMotion[Count];
    public readonly int[] Speed = new int[Count];
    public readonly int[] Angle = new int[Count];
    public readonly int[] SlingDirection = new int[Count];
    public readonly int[] SpinCenterX = new int[Count], SpinCenterY = new int[Count];
    public readonly int[] SpinVelX = new int[Count], SpinVelY = new int[Count];
    /// <summary>
    /// Counts pellets added, including ones still in their cloud, less those removed. AddGroup and
    /// AddSingle refuse to add anything once it reaches Count.
    /// </summary>
    private int _alive;
    private const int SlingDeltaAngle = 8, SpinDeltaAngle = 4, SpinCircleRadius = 256, ChaseTopMax = 5120;

    public Pellets(GameWorld w) => _w = w;

    public int Alive => _alive;
    /// <summary>
    /// With Interlace on, each frame runs the shot, orb and deflect tests only for odd slots or
    /// only for even slots, alternating on InterlaceField.
    /// </summary>
    public bool Interlace, InterlaceField;
    public bool SpawnWithCloud;
    /// <summary>
    /// Grows by DestroyScore for each pellet the orb or Decay destroys. Nothing in this class
    /// resets it.
    /// </summary>
    public int DestroyScoreDelta;

    private static int ToPixel(int sp) => sp >> 4;

    private int BaseSpeedForRank() => _w.Rank switch { Rank.Easy => 0, Rank.Normal => 6, Rank.Hard => 12, _ => 18 };

    /// <summary>
    /// Adds the rank base, then scales by PelletSpeed/40 with integer division. For example, base
    /// 20 on Normal gives 26, and PelletSpeed 10 turns that into 26 + 260/40 = 32. The floor of 16
    /// keeps every pellet at least 1 pixel per frame.
    /// </summary>
    private int SpeedSet(int speed)
    {
        speed += BaseSpeedForRank();
        speed += _w.PelletSpeed * speed / SpeedMultiplier;
        if (speed < 16) speed = 16;
        return speed;
    }

    public void SpeedRaise(int delta)
    {
        _w.PelletSpeed += delta;
        if (_w.PelletSpeed > SpeedRaiseMax) _w.PelletSpeed = SpeedRaiseMax;
    }

    /// <summary>
    /// A value above max snaps down to max and skips the delta. Otherwise the delta is added, so
    /// max 5 turns 8 into 5, while 3 with delta −2 becomes 1.
    /// </summary>
    public void SpeedLower(int max, int negativeDelta)
    {
        if (_w.PelletSpeed > max) _w.PelletSpeed = max;
        else _w.PelletSpeed += negativeDelta;
        if (_w.PelletSpeed < SpeedLowerMin) _w.PelletSpeed = SpeedLowerMin;
    }

    private int PlayerCenterX => _w.Player.Left + 16;
    /// <summary>
    /// Player.Top is static, so only the x coordinate comes from the player instance.
    /// </summary>
    private static int PlayerCenterY => Player.Top + 16;

    /// <summary>
    /// Angles run 0 to 255 for a full turn. The vector has the given length from origin (0, 0).
    /// </summary>
    private static void Vector2(out int x, out int y, int length, int angle)
    {
        x = AngleMath.PolarX(0, length, angle);
        y = AngleMath.PolarY(0, length, angle);
    }

    private void Vector2Between(int x1, int y1, int x2, int y2, out int rx, out int ry, int length)
    {
        int a = AngleMath.Iatan2(y2 - y1, x2 - x1);
        Vector2(out rx, out ry, length, a);
    }

    private void ToPlayerFrom(int x, int y, out int rx, out int ry, int length, int plusAngle)
    {
        // Aims at a point 4 pixels left of the player center, then turns by plusAngle, wrapped
        // into 0 to 255.
        int a = (AngleMath.Iatan2(PlayerCenterY - y, PlayerCenterX - 4 - x) + plusAngle) & 0xFF;
        Vector2(out rx, out ry, length, a);
    }

    /// <summary>
    /// Called once per pellet with i as the pellet's index within the group, and advances i each
    /// time. It returns true for the group's last pellet, which tells AddGroup to stop. Spread
    /// angles are offsets: from the player direction when aimed, otherwise from a quarter turn
    /// (64).
    /// </summary>
    private bool GroupVelocitySet(out int vx, out int vy, PelletGroup group, int speed,
                                  ref int i, int left, int top)
    {
        bool done = false;
        int angle = 0;
        int randomDelta = 0;
        bool aimed;
        vx = vy = 0;
        switch (group)
        {
            case PelletGroup.One:
                vy = speed; vx = 0; done = true; i++; return done;

            case PelletGroup.OneAimed:
                Vector2Between(left, top, PlayerCenterX - 8, PlayerCenterY, out vx, out vy, speed);
                done = true; i++; return done;

            case PelletGroup.TwoSpreadWide: case PelletGroup.TwoSpreadNarrow:
            case PelletGroup.TwoSpreadWideAimed: case PelletGroup.TwoSpreadNarrowAimed:
            {
                bool wide = group == PelletGroup.TwoSpreadWide || group == PelletGroup.TwoSpreadWideAimed;
                if (wide) randomDelta = 8;
                if (i == 0) angle = 4 + randomDelta;
                else if (i == 1) { angle = -4 - randomDelta; done = true; }
                aimed = group == PelletGroup.TwoSpreadWideAimed || group == PelletGroup.TwoSpreadNarrowAimed;
                break;
            }
            case PelletGroup.ThreeSpreadWide: case PelletGroup.ThreeSpreadNarrow:
            case PelletGroup.ThreeSpreadWideAimed: case PelletGroup.ThreeSpreadNarrowAimed:
            {
                bool wide = group == PelletGroup.ThreeSpreadWide || group == PelletGroup.ThreeSpreadWideAimed;
                if (wide) randomDelta = 5;
                if (i == 0) angle = 0;
                else if (i == 1) angle = 4 + randomDelta;
                else if (i == 2) { angle = -4 - randomDelta; done = true; }
                aimed = group == PelletGroup.ThreeSpreadWideAimed || group == PelletGroup.ThreeSpreadNarrowAimed;
                break;
            }
            case PelletGroup.FourSpreadWide: case PelletGroup.FourSpreadNarrow:
            case PelletGroup.FourSpreadWideAimed: case PelletGroup.FourSpreadNarrowAimed:
            {
                bool wide = group == PelletGroup.FourSpreadWide || group == PelletGroup.FourSpreadWideAimed;
                if (wide) randomDelta = 4;
                // Wide four-spread uses randomDelta 4, giving offsets 8, −8, 24 and −24. Narrow
                // gives 4, −4, 12 and −12.
                if (i == 0) angle = 4 + randomDelta;
                else if (i == 1) angle = -4 - randomDelta;
                else if (i == 2) angle = 12 + randomDelta * 3;
                else if (i == 3) { angle = -12 - randomDelta * 3; done = true; }
                aimed = group == PelletGroup.FourSpreadWideAimed || group == PelletGroup.FourSpreadNarrowAimed;
                break;
            }
            case PelletGroup.FiveSpreadWide: case PelletGroup.FiveSpreadNarrow:
            case PelletGroup.FiveSpreadWideAimed: case PelletGroup.FiveSpreadNarrowAimed:
            {
                bool wide = group == PelletGroup.FiveSpreadWide || group == PelletGroup.FiveSpreadWideAimed;
                if (wide) randomDelta = 4;
                if (i == 0) angle = 0;
                else if (i == 1) angle = 4 + randomDelta;
                else if (i == 2) angle = -4 - randomDelta;
                else if (i == 3) angle = 8 + randomDelta * 2;
                else if (i == 4) { angle = -8 - randomDelta * 2; done = true; }
                aimed = group == PelletGroup.FiveSpreadWideAimed || group == PelletGroup.FiveSpreadNarrowAimed;
                break;
            }
            case PelletGroup.OneRandomNarrowAimed:
                // Offset of −7 to 8 around the player direction.
                angle = (_w.Rng.Next() & 15) - 7;
                done = true;
                aimed = true;
                break;

            case PelletGroup.OneRandomWide:
                angle = (_w.Rng.Next() & 63) + 32;
                done = true;
                aimed = false;
                break;

            case PelletGroup.SixteenSpreadEveryOtherMedium:
                // Sixteen directions 16 steps apart cover the whole circle. The odd ones fly at
                // three quarters of the speed, e.g. 48 against 64.
                angle = i * 16;
                if (i % 2 == 1) speed = speed * 3 / 4;
                done = i == 15;
                aimed = false;
                break;

            default:
                i++;
                return false;
        }
        // Negative offsets wrap into range, so −8 becomes 248.
        angle &= 0xFF;
        if (aimed) ToPlayerFrom(left, top, out vx, out vy, speed, angle);
        else
        {
            if (group != PelletGroup.OneRandomWide) angle = (angle + 64) & 0xFF;
            Vector2(out vx, out vy, speed, angle);
        }
        i++;
        return done;
    }

    public void AddGroup(int left, int top, PelletGroup group, int speedBase)
    {
        if (_alive >= Count) return;
        // Rejects origins outside left −8..639 or top GroupTopMin..400.
        if (left >= 640 || top < GroupTopMin || left < -8 || top > 400) return;
        int speed = SpeedSet(speedBase);
        int i = 0;
        // Each free slot takes the next pellet of the group. If free slots run out before done,
        // the group is cut short.
        for (int j = 0; j < Count; j++)
        {
            if (Moving[j] || CloudFrame[j] != 0) continue;
            DecayFrame[j] = 0;
            // Position is stored in sixteenths of a pixel, while the cloud position stays in whole
            // pixels.
            CurLeft[j] = left << 4;
            CurTop[j] = top << 4;
            CloudLeft[j] = left;
            CloudTop[j] = top;
            if (SpawnWithCloud) CloudFrame[j] = 1;
            else Moving[j] = true;
            FromGroup[j] = group;
            _alive++;
            if (GroupVelocitySet(out int vx, out int vy, group, speed, ref i, left, top))
            {
                VelX[j] = vx; VelY[j] = vy;
                break;
            }
            VelX[j] = vx; VelY[j] = vy;
        }
    }

    public void AddSingle(int left, int top, int angle, int speedBase,
                          PelletMotion motion = PelletMotion.Regular, int speedForMotion = 0,
                          int spinCenterX = 0, int spinCenterY = 0)
    {
        if (_alive >= Count) return;
        speedBase = SpeedSet(speedBase);
        // Fills only the first free slot.
        for (int i = 0; i < Count; i++)
        {
            if (Moving[i] || CloudFrame[i] != 0) continue;
            DecayFrame[i] = 0;
            CurLeft[i] = left << 4;
            CurTop[i] = top << 4;
            CloudLeft[i] = left;
            CloudTop[i] = top;
            if (SpawnWithCloud) CloudFrame[i] = 1;
            else Moving[i] = true;
            FromGroup[i] = PelletGroup.None;
            Motion[i] = motion;
            // A slot keeps the last pellet's turn and curl; a sling starts its own from 0.
            Angle[i] = 0;
            SlingDirection[i] = 0;
            _alive++;
            SpinCenterX[i] = spinCenterX << 4;
            SpinCenterY[i] = spinCenterY << 4;
            // A spinning pellet circles 16 pixels (256 sixteenths) around a center that drifts by
            // speedForMotion along angle. Its Angle starts at its current bearing from that
            // center.
            if (motion == PelletMotion.Spin)
            {
                Vector2(out SpinVelX[i], out SpinVelY[i], speedForMotion, angle & 0xFF);
                Angle[i] = AngleMath.Iatan2(CurTop[i] - SpinCenterY[i], CurLeft[i] - SpinCenterX[i]);
            }
            Vector2(out VelX[i], out VelY[i], speedBase, angle & 0xFF);
            // Speed doubles as gravity's pull, the sling and chase speed, and the straight-fall
            // speed.
            Speed[i] = speedForMotion;
            break;
        }
    }

    private void ApplyMotion(int i)
    {
        switch (Motion[i])
        {
            case PelletMotion.Gravity:
                VelY[i] += Speed[i];
                return;

            case PelletMotion.SlingAimed:
                // Picks a turn direction once, as 1 or 2. Direction 2 swaps x and y, which mirrors
                // the rotation.
                if (SlingDirection[i] == 0) SlingDirection[i] = (_w.Rng.Next() & 1) + 1;
                if (SlingDirection[i] == 1)
                    Vector2(out VelX[i], out VelY[i], Speed[i], Angle[i] & 0xFF);
                else
                    Vector2(out VelY[i], out VelX[i], Speed[i], Angle[i] & 0xFF);
                // Starting from 0, Angle first passes 256 at 264, after 33 frames.
                Angle[i] += SlingDeltaAngle;
                // Past a full turn (256) the sling aims at the player.
                if (Angle[i] > 256)
                {
                    Vector2Between(ToPixel(CurLeft[i]), ToPixel(CurTop[i]),
                        PlayerCenterX - 8, PlayerCenterY,
                        out VelX[i], out VelY[i], Speed[i]);
                    // OneAimed stops Update calling ApplyMotion, so from here the pellet flies
                    // straight.
                    FromGroup[i] = PelletGroup.OneAimed;
                    Angle[i] = 0;
                }
                return;

            case PelletMotion.FallStraightFromTopThenRegular:
                // At or above pixel row 70, the pellet turns into a straight fall and becomes
                // Regular.
                if (ToPixel(CurTop[i]) <= 70)
                {
                    VelX[i] = 0;
                    VelY[i] = Speed[i];
                    Motion[i] = PelletMotion.Regular;
                    if (ToPixel(CurTop[i]) <= 64)
                        CurTop[i] = 1040;
                }
                return;

            case PelletMotion.Spin:
                // Position is set directly from the center. Zeroing the velocity keeps Update's
                // move step from shifting it again.
                CurLeft[i] = AngleMath.PolarX(SpinCenterX[i], SpinCircleRadius, Angle[i]);
                CurTop[i] = AngleMath.PolarY(SpinCenterY[i], SpinCircleRadius, Angle[i]);
                SpinCenterX[i] += SpinVelX[i];
                SpinCenterY[i] += SpinVelY[i];
                VelX[i] = 0;
                VelY[i] = 0;
                Angle[i] += SpinDeltaAngle;
                return;

            case PelletMotion.Chase:
            {
                Vector2Between(ToPixel(CurLeft[i]), ToPixel(CurTop[i]),
                    PlayerCenterX - 8, PlayerCenterY,
                    out int az, out int el, Speed[i]);
                // Above pixel row 320 (5120), each component moves 1 per frame toward the aimed
                // vector. Below that row the pellet keeps its velocity.
                if (CurTop[i] < ChaseTopMax)
                {
                    VelX[i] += VelX[i] > az ? -1 : VelX[i] < az ? 1 : 0;
                    VelY[i] += VelY[i] > el ? -1 : VelY[i] < el ? 1 : 0;
                }
                return;
            }
        }
    }

    public void Update()
    {
        var w = _w;
        InterlaceField = !InterlaceField;
        CloudsUpdate();
        for (int i = 0; i < Count; i++)
        {
            if (!Moving[i]) continue;
            if (FromGroup[i] == PelletGroup.None && Motion[i] != PelletMotion.Regular) ApplyMotion(i);
            // Caps only positive components at 128. Negative ones are not limited.
            if (VelY[i] > VelocityMax) VelY[i] = VelocityMax;
            if (VelX[i] > VelocityMax) VelX[i] = VelocityMax;
            CurTop[i] += VelY[i];
            CurLeft[i] += VelX[i];
            // A shot hit removes a non-decaying pellet at once, before any other test.
            if (DecayFrame[i] == 0 && w.Shots.HitTestPellet(ToPixel(CurLeft[i]), ToPixel(CurTop[i])))
            {
                DecayFrame[i] = 0;
                Moving[i] = false;
                _alive--;
            }
            else if (CurTop[i] >= 6400 || CurTop[i] < 1024
                || CurLeft[i] >= 10112 || CurLeft[i] <= 0)
            {
                Moving[i] = false;
                _alive--;
                DecayFrame[i] = 0;
            }
        }
        w.Shots.Update();
        for (int i = 0; i < Count; i++)
        {
            if (!Moving[i]) continue;
            // Odd slots are tested when InterlaceField is true, even slots when it is false.
            if (!Interlace || InterlaceField == (i % 2 == 1))
                HitTestsForPellet(i, ToPixel(CurLeft[i]), ToPixel(CurTop[i]));
            // Decaying pellets keep moving and skip the player test. One that starts at frame 1 is
            // removed after 21 updates, when the frame reaches 22.
            if (DecayFrame[i] != 0)
            {
                DecayFrame[i]++;
                if (DecayFrame[i] > 21)
                {
                    DecayFrame[i] = 0;
                    Moving[i] = false;
                    _alive--;
                }
            }
            else if (HitTestPlayer(i))
            {
                Moving[i] = false;
                _alive--;
                DecayFrame[i] = 0;
            }
        }
    }

    private void HitTestsForPellet(int i, int left, int top)
    {
        var w = _w;
        var sh = w.Shots;
        // A pellet that overlaps a moving shot with either 8-pixel half ends its tests for this
        // frame.
        for (int j = 0; j < 3; j++)
        {
            if (sh.Moving[j] && Overlap.XywhXywhLtGt(left, top, 8, 8,
                    sh.Left[j], sh.Top[j], 16, 16))
                return;
            if (sh.Moving[j] && Overlap.XywhXywhLtGt(left + 8, top, 8, 8,
                    sh.Left[j], sh.Top[j], 16, 16))
                return;
        }
        if (DecayFrame[i] != 0) return;
        if (Overlap.XywhXywhLtGt(left, top, 16, 8, w.Orb.Left, w.Orb.Top, 32, 32))
        {
            // The right shift rounds toward negative infinity, so −5 becomes −3.
            VelY[i] >>= 1;
            VelX[i] >>= 1;
            DecayFrame[i] = 1;
            DestroyScoreDelta += DestroyScore;
        }
        else if (w.PlayerDeflecting && Overlap.XywhXywhLtGt(left, top, 8, 8,
                     w.Player.Left - 8, Player.Top - 16,
                     DeflectSize, DeflectSize))
        {
            // Pellets at or left of player left + 12 turn back at angle 128, others at angle 0.
            // Both travel at the full 128.
            int angle = ToPixel(CurLeft[i]) <= w.Player.Left + 12
                ? 128 : 0;
            Vector2(out VelX[i], out VelY[i], VelocityMax, angle);
            // A single pellet goes back to Regular so its special motion stops steering it.
            if (FromGroup[i] == PelletGroup.None) Motion[i] = PelletMotion.Regular;
        }
    }

    private bool HitTestPlayer(int i)
    {
        var w = _w;
        if (w.PlayerInvincible || DecayFrame[i] != 0) return false;
        // Only the pellet's top-left pixel is tested. The hit box spans columns left + 4..left +
        // 20 inclusive and rows top (+8 when sliding) up to top + 24, exclusive.
        int ptop = Player.Top + (w.PlayerSliding ? 8 : 0);
        int pbot = Player.Top + 32 - 8;
        int pleft = w.Player.Left + 4;
        int pright = w.Player.Left + 20;
        int left = ToPixel(CurLeft[i]), top = ToPixel(CurTop[i]);
        if (left < pleft || left > pright) return false;
        if (top < ptop || top >= pbot) return false;
        // Only sets the flag. Update then removes the pellet.
        w.PlayerIsHit = true;
        return true;
    }

    private void CloudsUpdate()
    {
        for (int i = 0; i < Count; i++)
            if (CloudFrame[i] != 0 && ++CloudFrame[i] == 9)
            {
                CloudFrame[i] = 0;
                Moving[i] = true;
            }
    }

    public void Decay()
    {
        for (int i = 0; i < Count; i++)
        {
            if (!Moving[i] || DecayFrame[i] != 0) continue;
            // Integer division truncates toward zero, so −10 becomes −6.
            VelY[i] = VelY[i] * 2 / 3;
            VelX[i] = VelX[i] * 2 / 3;
            DecayFrame[i] = 1;
            DestroyScoreDelta += DestroyScore;
        }
    }

    /// <summary>
    /// Clears only moving pellets. Clouded slots keep their cloud and stay counted in _alive.
    /// </summary>
    public void ResetNonClouds()
    {
        for (int i = 0; i < Count; i++)
        {
            if (!Moving[i]) continue;
            Moving[i] = false;
            DecayFrame[i] = 0;
            CloudFrame[i] = 0;
            _alive--;
        }
    }

    public void Hash(ref StateHasher h)
    {
        for (int i = 0; i < Count; i++)
        {
            h.Add(Moving[i]); h.Add(CurLeft[i]); h.Add(CurTop[i]); h.Add(VelX[i]); h.Add(VelY[i]);
            h.Add((int)FromGroup[i]); h.Add(DecayFrame[i]); h.Add(CloudFrame[i]);
            h.Add((int)Motion[i]); h.Add(Speed[i]); h.Add(Angle[i]); h.Add(SlingDirection[i]);
            h.Add(SpinCenterX[i]); h.Add(SpinCenterY[i]); h.Add(SpinVelX[i]); h.Add(SpinVelY[i]);
        }
        h.Add(_alive); h.Add(Interlace); h.Add(InterlaceField); h.Add(SpawnWithCloud); h.Add(DestroyScoreDelta);
    }
}
