using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Th01.Core.Game;

/// <summary>
/// Stage objects: cards and obstacles in grid order.
/// Indices are preserved (the turret state is per-index); the portal destination search
/// runs forward and wraps over 0..ObstacleCount-1. Removed cards stay in the card arrays,
/// so the bomb's <c>frame % count</c> card selection keeps its distribution.
/// </summary>
public sealed class StageObjects
{
    public const int ObjW = 32;
    public const int ObjH = 32;

    /// <summary>Maximum distance between the orb and an object for a hit.</summary>
    public const int OrbDistanceX = 24;
    public const int OrbDistanceY = 24;

    /// <summary>
    /// Number of frames that make up one flip animation step.
    /// </summary>
    public const int CardFramesPerCel = 6;

    /// <summary>
    /// Number of cels in the card flip animation.
    /// </summary>
    public const int CardCels = 5;

    /// <summary>
    /// Cel after which the flip reaches its settlement phase.
    /// </summary>
    public const int CardCelFlipped = 4;

    /// <summary>Flip frame on which a card fires its pellet group in Lunatic.</summary>
    public const int CardFlipDone = 25;

    /// <summary>Card score bonus display window start.</summary>
    public const int CardScoreFirst = 15;

    /// <summary>Card score bonus display window end (exclusive).</summary>
    public const int CardScoreDone = 28;

    /// <summary>Card score cap: min((stageId/5*100 + 100) + cardComboCur^2*(20, or 35 in Lunatic), 25600).</summary>
    public const uint CardScoreCap = 25600;

    /// <summary>
    /// A fresh session's card flip cycle starts below this.
    /// </summary>
    public const int CardFlipCycleInitialMax = 60;

    /// <summary>Flip cycle count at which the cycle restarts and may drop a bomb.</summary>
    public const int CardFlipCycleMax = 140;

    /// <summary>
    /// Length of the bumper and bar hit animations, in frames.
    /// </summary>
    private const int BlockFrames = 8;

    private const int PortalOvxCount = 5;

    private readonly GameWorld _w;

    /// <summary>
    /// Number of cards allocated for the stage.
    /// </summary>
    public readonly int CardCount;

    /// <summary>
    /// Left pixel coordinate of each card.
    /// </summary>
    public readonly int[] CardLeft;

    /// <summary>
    /// Top pixel coordinate of each card.
    /// </summary>
    public readonly int[] CardTop;

    /// <summary>
    /// Frame in the flip animation of each card.
    /// Zero means the flip animation is not currently active.
    /// </summary>
    public readonly int[] CardFlipFrame;

    /// <summary>
    /// Number of extra flips each card takes before it is removed.
    /// </summary>
    public readonly int[] CardHp;

    /// <summary>
    /// Card status, stored as indices into the card pool.
    /// </summary>
    public readonly CardFlag[] CardFlagArr;

    /// <summary>
    /// Card score bonus amount for each card, stored as indices into the card pool.
    /// </summary>
    public readonly uint[] CardScore;

    /// <summary>
    /// Number of obstacles allocated for the stage.
    /// </summary>
    public readonly int ObstacleCount;

    /// <summary>
    /// Left pixel coordinate of each obstacle.
    /// </summary>
    public readonly int[] ObsLeft;

    /// <summary>
    /// Top pixel coordinate of each obstacle.
    /// </summary>
    public readonly int[] ObsTop;

    /// <summary>
    /// Type of each obstacle, see <see cref="ObstacleType"/>.
    /// </summary>
    public readonly int[] ObsType;

    /// <summary>
    /// Animation or cooldown frame of each obstacle.
    /// </summary>
    public readonly int[] ObsFrame;

    /// <summary>On only during a vertical bar's hit animation.</summary>
    private bool _verticalBarsBlocked;

    /// <summary>Slot of the portal that started the current warp, or 0.</summary>
    private int _portalEnteredSlot;

    /// <summary>Destination portal coordinates for this warp.</summary>
    private int _portalDstLeft;

    /// <summary>Vertical destination portal coordinate for this warp.</summary>
    private int _portalDstTop;

    /// <summary>
    /// On while a warp is running; other portals can't start a new warp then.
    /// </summary>
    private bool _portalsBlocked;

    /// <summary>
    /// Turret animation states, stored as indices into the obstacle pool.
    /// </summary>
    private readonly int[] _turretFlag;

    private const int TurretCooldown = 3;
    /// <summary>
    /// Turret flag at which the turret's cooldown ends.
    /// </summary>
    private const int TurretDone = 10;

    /// <summary>
    /// Two passes over the grid. The first counts cells to size the arrays, and the second fills
    /// them in row-major order, so indices follow grid order.
    /// </summary>
    public StageObjects(GameWorld w, StageSetup s)
    {
        _w = w;
        s.Validate();
        int n = 0;
        int nObs = 0;
        for (int row = 0; row < StageSetup.Rows; row++)
        for (int col = 0; col < StageSetup.Cols; col++)
        {
            if (s.Cards[row, col])
                n++;
            // IsActual excludes the card HP codes 14..16, so this count matches the slots the
            // second pass stores.
            if (ObstacleType.IsActual(s.Obstacles[row, col]))
                nObs++;
        }

        CardCount = n;
        ObstacleCount = nObs;
        CardLeft = new int[n];
        CardTop = new int[n];
        CardFlipFrame = new int[n];
        CardHp = new int[n];
        CardFlagArr = new CardFlag[n];
        CardScore = new uint[n];
        _turretFlag = new int[nObs];
        ObsLeft = new int[nObs];
        ObsTop = new int[nObs];
        ObsType = new int[nObs];
        ObsFrame = new int[nObs];

        int ci = 0;
        for (int row = 0; row < StageSetup.Rows; row++)
        for (int col = 0; col < StageSetup.Cols; col++)
        {
            if (s.Cards[row, col])
            {
                CardLeft[ci] = col * ObjW;
                // Everything sits 64 pixels below the grid origin. Example: row 2, col 5 maps to
                // (160, 128).
                CardTop[ci] = row * ObjH + 64;
                ci++;
            }
        }

        // Card positions must be filled before this pass, because the HP binding looks them up.
        ci = 0;
        for (int row = 0; row < StageSetup.Rows; row++)
        for (int col = 0; col < StageSetup.Cols; col++)
        {
            int o = s.Obstacles[row, col];
            int pixelLeft = col * ObjW;
            int pixelTop = row * ObjH + 64;
            // An HP code on a cell without a card is dropped and takes no obstacle slot.
            if (o >= ObstacleType.Card2Flip && o <= ObstacleType.Card4Flip)
            {
                // Card HP binding.
                for (int t = 0; t < n; t++)
                {
                    if (CardLeft[t] == pixelLeft && CardTop[t] == pixelTop)
                    {
                        // Codes 14, 15 and 16 give 1, 2 and 3 extra flips. Cards without one keep
                        // 0 and are removed after their first flip completes.
                        CardHp[t] = o - ObstacleType.Card2Flip + 1;
                        break;
                    }
                }
            }
            else if (ObstacleType.IsActual(o))
            {
                ObsLeft[ci] = pixelLeft;
                ObsTop[ci] = pixelTop;
                ObsType[ci] = o;
                ci++;
            }
        }
    }

    /// <summary>
    /// Hit test against the orb and the bomb, flip start and card bonus calculation.
    /// The bonus is (stageId/5*100 + 100) + combo^2 * (20, or 35 in Lunatic), capped at 25600.
    /// Every 10th flip drops an item; when the flip cycle reaches 140 it restarts and drops
    /// a bomb unless a bomb is currently damaging.
    /// </summary>
    public void CardsHitTest()
    {
        GameWorld w = _w;

        for (int i = 0; i < CardCount; i++)
        {
            int dX = Math.Abs(CardLeft[i] - w.Orb.Left);
            int dY = Math.Abs(CardTop[i] - w.Orb.Top);
            bool available = CardFlagArr[i] == CardFlag.Alive;
            // With no cards this loop never runs, so % CardCount never divides by zero. The bomb
            // clause draws from Rng once its first two checks pass and before the availability
            // check, so a removed card still consumes a draw. Reordering these terms changes the
            // values every later Rng call receives.
            if ((dX < OrbDistanceX && dY < OrbDistanceY && available)
                || (w.Bomb.Damaging
                    && (int)(w.BombFrame % (uint)CardCount) == i
                    && w.Rng.Next() % 4 != 0
                    && available)
               )
            {
                CardFlagArr[i] = CardFlag.Flipping;
                uint score = (uint)(short)(w.CardComboCur * w.CardComboCur);
                // Lunatic adds 15, making the factor 35.
                // Example: StageId 7 and combo 10 give 200 + 100*20 = 2200, or 200 + 100*35 = 3700
                // in Lunatic.
                uint scoreRaise = (uint)((w.StageId / 5 * 100) + 100)
                    + score * (uint)((w.Rank == Rank.Lunatic ? 15 : 0) + 20);
                if (scoreRaise > CardScoreCap)
                    scoreRaise = CardScoreCap;

                CardScore[i] = scoreRaise;
                w.Score += scoreRaise;
                w.CardComboCur++;
                if (w.CardComboMax < w.CardComboCur)
                    w.CardComboMax = w.CardComboCur;
                // The test sees the value before the increment, so items drop when the cycle was
                // 0, 10, 20 and so on. When that value is 140, the cycle restarts at 1 instead of
                // 141.
                if (w.CardFlipCycle++ % 10 == 0)
                {
                    if (w.CardFlipCycle >= CardFlipCycleMax)
                    {
                        w.CardFlipCycle = 1;
                        // A bomb item is never added while a bomb is damaging; a point item drops
                        // in its place.
                        if (w.Bomb.Damaging)
                            w.Items.AddPoint(CardLeft[i], CardTop[i]);
                        else
                            w.Items.AddBomb(CardLeft[i], CardTop[i]);
                    }
                    else
                    {
                        w.Items.AddPoint(CardLeft[i], CardTop[i]);
                    }
                }

                w.Sound.PlaySe(2);
            }
        }
    }

    /// <summary>
    /// Card flip animation, completion settlement plus score bonus display lifetime,
    /// removal, hit count and stage clear.
    /// </summary>
    public void CardsUpdate()
    {
        GameWorld w = _w;
        // This runs before this call's frame advance, so a score still shown at frame 28 or 29 is
        // cleared on the next call.
        for (int i = 0; i < CardCount; i++)
            if (
                CardScore[i] != 0
                && CardFlipFrame[i] > CardScoreFirst
                && CardFlipFrame[i] >= CardScoreDone
            )
                CardScore[i] = 0;

        int removedCount = 0;
        for (int i = 0; i < CardCount; i++)
        {
            if (CardFlagArr[i] == CardFlag.Flipping)
            {
                CardFlipFrame[i]++;
                // A flip lasts 30 frames. The settlement phase starts at frame 24, the Lunatic
                // pellet group fires at 25, and the card settles at 30.
                if (CardFlipFrame[i] >= CardFramesPerCel * CardCelFlipped)
                {
                    // In Lunatic, the card fires a pellet group once during its flip.
                    if (
                        w.Rank == Rank.Lunatic
                        && CardFlipFrame[i] == CardFlipDone
                    )
                    {
                        // Stages 0 to 8 use the aimed group; stage 9 and later use the narrow
                        // random one.
                        PelletGroup pg = w.StageId + 1 < 10
                            ? PelletGroup.OneAimed
                            : PelletGroup.OneRandomNarrowAimed;
                        // The +16 is half of ObjW and centers the group on the card.
                        w.Pellets.AddGroup(CardLeft[i] + 16 - 4, CardTop[i] + 16 - 4, pg, 56);
                    }

                    // Settlement after animation end: hit count decrement or removal.
                    if (CardFlipFrame[i] >= CardFramesPerCel * CardCels)
                    {
                        // A card with HP n therefore takes n + 1 flips before it is removed.
                        if (CardHp[i] == 0)
                        {
                            CardFlagArr[i] = CardFlag.Removed;
                            CardFlipFrame[i] = 0;
                        }
                        else
                        {
                            // Flip back to the back again.
                            CardFlagArr[i] = CardFlag.Alive;
                            CardFlipFrame[i] = 0;
                            CardHp[i]--;
                        }
                    }
                }
            }

            if (CardFlagArr[i] == CardFlag.Removed)
                removedCount++;
        }

        // All cleared -> advance to the next stage.
        if (removedCount == CardCount)
        {
            // With no cards at all this holds on the first call, so the stage clears at once.
            w.StageCleared = true;
            w.PlayerIsHit = true;
        }
    }

    /// <summary>
    /// Obstacle hit detection and behavior by type.
    /// </summary>
    public void ObstaclesUpdate(bool reset)
    {
        GameWorld w = _w;
        Orb orb = w.Orb;
        // The shared vertical-bar block is cleared before the loop. Each obstacle's own frame is
        // cleared only after that obstacle's update for this call has run.
        if (reset)
            _verticalBarsBlocked = false;
        for (int i = 0; i < ObstacleCount; i++)
        {
            int dX = Math.Abs(ObsLeft[i] - orb.Left);
            int dY = Math.Abs(ObsTop[i] - orb.Top);
            int difX = orb.Left - ObsLeft[i];
            int difY = orb.Top - ObsTop[i];
            int t = ObsType[i];

            // Bumper: pushes the orb out vertically and bounces it.
            if (t == ObstacleType.Bumper)
            {
                // A bumper only hits while its frame is 0. The frame is set to 1 and advanced to 2
                // below in the same call, then returns to 0 on reaching BlockFrames. The bumper
                // therefore stays inactive for six more calls.
                if (dX < OrbDistanceX && dY < OrbDistanceY && ObsFrame[i] == 0)
                {
                    ObsFrame[i]++;
                    // The orb is moved 24 pixels out of the bumper. At equal heights (difY 0) it
                    // goes above.
                    orb.Top = difY <= 0 ? ObsTop[i] - OrbDistanceY : ObsTop[i] + OrbDistanceY;
                    // Only the two speed-4 velocities are flipped, and only when the orb moves
                    // toward the bumper horizontally.
                    if (
                        orb.VelocityX == OrbVelocityX.Right4
                        && difX < 0
                    )
                        orb.VelocityX = OrbVelocityX.Left4;
                    else if (
                        orb.VelocityX == OrbVelocityX.Left4
                        && difX > 0
                    )
                        orb.VelocityX = OrbVelocityX.Right4;
                    orb.ForceNew(0, OrbForce.BounceFromSurface);
                }
                if (ObsFrame[i] != 0)
                {
                    ObsFrame[i]++;
                    if (ObsFrame[i] >= BlockFrames)
                        ObsFrame[i] = 0;
                }

                if (reset)
                    ObsFrame[i] = 0;
            }
            // Turret: fires once its counter reaches the threshold; the counter doesn't run on the lowest rank.
            else if (t >= ObstacleType.TurretFirst && t <= ObstacleType.TurretLast)
            {
                // Codes 8 to 13 reach the threshold at 100 frames; codes 2 to 7 reach it at 200.
                int mask =
                    t >= ObstacleType.TurretQuickFirst
                        ? 100
                        : 200;
                // On Easy the counter never moves from 0, so turrets there never fire.
                if (w.Rank != Rank.Easy)
                    ObsFrame[i]++;
                if (ObsFrame[i] >= mask)
                    TurretFire(i);
                if (reset)
                {
                    ObsFrame[i] = 0;
                    // This clears the flags of all turrets, not only this one.
                    Array.Fill(_turretFlag, 0);
                }
            }
            // Portal: entry animation, warp on entry.
            else if (t == ObstacleType.Portal)
            {
                // Once started, the animation keeps running through frame 60 even after the orb
                // leaves the portal.
                if ((dX < OrbDistanceX && dY < OrbDistanceY) || ObsFrame[i] != 0)
                    PortalEnterUpdate(i);
                if (reset)
                {
                    ObsFrame[i] = 0;
                    PortalReset();
                }
            }
            // Bars (18-21): one-sided reflection.
            else
            {
                if (t < ObstacleType.BarTop || t > ObstacleType.BarRight)
                    continue;
                // Each bar reacts in a 32-pixel band on its open side. difX 0 counts for both side
                // bars, while difY 0 counts for neither horizontal bar.
                bool hit = t switch
                {
                    ObstacleType.BarTop => dX < 32 && difY < 0 && difY >= -32,
                    ObstacleType.BarBottom => dX < 32 && difY <= 32 && difY > 0,
                    ObstacleType.BarLeft => dY < 32 && difX <= 0 && difX >= -32,
                    ObstacleType.BarRight => dY < 32 && difX <= 32 && difX >= 0,
                    _ => false,
                };
                if (hit)
                {
                    if (t == ObstacleType.BarTop || t == ObstacleType.BarBottom)
                        HorizontalBarHit(i);
                    else
                        VerticalBarHit(i);
                }
                // This path is shared by both bar kinds: any bar whose animation ends also lifts
                // the vertical-bar block.
                if (ObsFrame[i] != 0)
                {
                    ObsFrame[i]++;
                    if (ObsFrame[i] >= BlockFrames)
                    {
                        ObsFrame[i] = 0;
                        _verticalBarsBlocked = false;
                    }
                }
                if (reset)
                    ObsFrame[i] = 0;
            }
        }
    }

    /// <summary>Per-obstacle turret flag for passive render state.</summary>
    public int TurretFlag(int slot) => _turretFlag[slot];

    /// <summary>
    /// Turret state machine (turret_flag: 0 -> 1 -> 2 (fire) -> 3..9 -> 0).
    /// </summary>
    private void TurretFire(int slot)
    {
        // Example with a 200 threshold: the flag goes to 1 at frame 200 and to 2 at 209. The
        // turret fires at 210, and at 217 the flag and the frame both return to 0, restarting the
        // count.
        int f = _turretFlag[slot];
        if (f == 0)
        {
            _turretFlag[slot] = 1;
        }
        else if (f == 1)
        {
            // Fire on the last frame of the counter's 10-frame phase.
            if (ObsFrame[slot] % TurretDone == TurretDone - 1)
                _turretFlag[slot] = 2;
        }
        else if (f == 2)
        {
            // Codes 2..7 and 8..13 map to the same six groups; for example, code 9 gives variant
            // 1. Quick turrets differ only in their threshold.
            int variant = (ObsType[slot] - ObstacleType.TurretFirst) % 6;
            PelletGroup pg = variant switch
            {
                0 => PelletGroup.OneAimed,
                1 => PelletGroup.OneRandomNarrowAimed,
                2 => PelletGroup.TwoSpreadWideAimed,
                3 => PelletGroup.ThreeSpreadWideAimed,
                4 => PelletGroup.FourSpreadWideAimed,
                _ => PelletGroup.FiveSpreadWideAimed,
            };
            _w.Pellets.AddGroup(ObsLeft[slot] + 16 - 4, ObsTop[slot] + 16 - 4, pg, 56);
            _turretFlag[slot] = TurretCooldown;
        }
        else
        {
            _turretFlag[slot]++;
            if (_turretFlag[slot] >= TurretDone)
            {
                _turretFlag[slot] = 0;
                ObsFrame[slot] = 0;
            }
        }
    }

    private void HorizontalBarHit(int i)
    {
        if (ObsFrame[i] == 0)
        {
            ObsFrame[i]++;
            _w.Orb.ReflectY();
        }
    }

    private void VerticalBarHit(int i)
    {
        // One block covers all vertical bars, so while any of them animates no other vertical bar
        // reflects.
        if (ObsFrame[i] != 0 || _verticalBarsBlocked)
            return;
        ObsFrame[i]++;
        _verticalBarsBlocked = true;
        // With no horizontal velocity, the orb is reflected vertically instead.
        if (_w.Orb.VelocityX == OrbVelocityX.Zero)
            _w.Orb.ReflectY();
        else
            _w.Orb.ReflectX();
    }

    private void PortalReset()
    {
        _portalEnteredSlot = 0;
        _portalsBlocked = false;
        if (_w.Orb.InPortal)
            _w.Orb.InPortal = false;
    }

    /// <summary>
    /// Portal per-frame: frame 0 starts the entry -> 20 destination search (forward scan from index 0,
    /// each portal accepted with chance 1/4, falling back to the entered portal) -> 40 warp
    /// (horizontal velocity random(5), angle random(19)-9, position, in_portal off) -> 60 reset.
    /// </summary>
    private void PortalEnterUpdate(int slot)
    {
        GameWorld w = _w;
        Orb orb = w.Orb;

        // Only the portal that started the current warp runs while portals are blocked.
        if (_portalsBlocked && _portalEnteredSlot != slot)
            return;

        // Frame 0 means not started. After the entering call sets frame 1, each later call
        // advances first, so frame n is reached n - 1 calls after entry.
        if (ObsFrame[slot] != 0)
            ObsFrame[slot]++;
        int obsFrame = ObsFrame[slot];

        // Entry animation.
        if (obsFrame == 0)
        {
            orb.InPortal = true;
            ObsFrame[slot] = 1;
            _portalEnteredSlot = slot;
            _portalsBlocked = true;
        }
        else if (obsFrame == 20)
        {
            // The scan always starts at index 0. Rng is drawn on every portal slot visited,
            // including the entered one, before the i != slot test. With a single portal every
            // pass fails, and the orb lands back on the entered portal after 16 full passes.
            int i = 0;
            int try2 = 0;
            // Scan with wraparound, accepting a portal when rand%4==0; give up after 16 wraps.
            while (true)
            {
                if (ObsType[i] == ObstacleType.Portal && w.Rng.Next() % 4 == 0 && i != slot)
                    break;
                i++;
                if (try2 > 15)
                {
                    i = slot;
                    break;
                }

                if (i >= ObstacleCount)
                {
                    i = 0;
                    try2++;
                }
            }

            _portalDstLeft = ObsLeft[i];
            _portalDstTop = ObsTop[i];
        }
        // Portal warp.
        else if (obsFrame == 40)
        {
            // Horizontal velocity is cast from 0..4, and the new angle lies in -9..9.
            orb.VelocityX = (OrbVelocityX)(w.Rng.Next() % 5);
            orb.ForceNew(w.Rng.Next() % 19 - 9, OrbForce.Immediate);
            orb.Left = _portalDstLeft;
            orb.Top = _portalDstTop;
            orb.InPortal = false;
        }
        else if (obsFrame == 60)
        {
            // The warp ends.
            ObsFrame[slot] = 0;
            _portalsBlocked = false;
        }
    }

    /// <summary>Per-frame state used by replay hashes.</summary>
    public void Hash(ref StateHasher h)
    {
        // Removed cards are hashed too. The field order is part of the hash, so changing it
        // changes every hash.
        for (int i = 0; i < CardCount; i++)
        {
            h.Add((byte)CardFlagArr[i]);
            h.Add(CardFlipFrame[i]);
            h.Add(CardHp[i]);
            h.Add(CardScore[i]);
        }

        for (int i = 0; i < ObstacleCount; i++)
            h.Add(ObsFrame[i]);
        for (int i = 0; i < ObstacleCount; i++)
            h.Add(_turretFlag[i]);
        h.Add(_verticalBarsBlocked);
        h.Add(_portalEnteredSlot);
        h.Add(_portalDstLeft);
        h.Add(_portalDstTop);
        h.Add(_portalsBlocked);
    }
}
