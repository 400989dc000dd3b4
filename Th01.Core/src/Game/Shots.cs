/*
 * Keeps eight player shot slots, each either flying upward, popping after a hit, or free. Add
 * fills the first free slot, and Update moves flying shots and tests them against the orb. The
 * pellet and boss hit tests stop a shot and start its pop through OnHit. A popping slot counts
 * DecayFrame up from 1 and frees itself after frame 7.
 */
namespace Th01.Core.Game;

/// <summary>
/// The player's shots: eight 16x16 slots moving upward by 12 px/frame, with
/// a pop decay starting at 1.
/// </summary>
public sealed class Shots
{
    public const int Count = 8;
    public const int W = 16;
    public const int H = 16;
    private const int SpriteMargin = 2;
    private const int DecayFrames = 7;

    /// <summary>Pellet square size.</summary>
    public const int PelletW = 8;
    public const int PelletH = 8;

    private readonly GameWorld _w;
    public readonly int[] Left = new int[Count];
    public readonly int[] Top = new int[Count];
    /// <summary>
    /// A slot is free only when Moving is false and DecayFrame is 0; DecayFrame 1 to 7 marks a
    /// popping shot.
    /// </summary>
    public readonly bool[] Moving = new bool[Count];
    public readonly byte[] DecayFrame = new byte[Count];

    public Shots(GameWorld w) => _w = w;

    /// <summary>Fires one shot into the first free slot.</summary>
    public void Add(int newLeft, int newTop)
    {
        // Shots left of 0 or right of 639 are dropped, and so is a shot fired while all eight
        // slots are busy.
        if (newLeft < 0 || newLeft > 639)
            return;
        for (int i = 0; i < Count; i++)
        {
            if (!Moving[i] && DecayFrame[i] == 0)
            {
                Left[i] = newLeft;
                Top[i] = newTop;
                Moving[i] = true;
                _w.Sound.PlaySe(1);
                DecayFrame[i] = 0;
                return;
            }
        }
    }

    /// <summary>
    /// Moving shots are stopped and popping shots cleared, so each slot ends up free.
    /// </summary>
    public void Reset()
    {
        for (int i = 0; i < Count; i++)
        {
            if (Moving[i])
                Moving[i] = false;
            else if (DecayFrame[i] != 0)
                DecayFrame[i] = 0;
        }
    }

    /// <summary>The pop cel numerator for a decay frame.</summary>
    private static int DecayQuarter(int frame) => frame / 4 + 1;

    public void Update()
    {
        for (int i = 0; i < Count; i++)
        {
            if (Moving[i])
            {
                Top[i] -= 12;
                // Skipped while the orb is in a portal. A shot that rises above y 64 vanishes
                // without a pop.
                if (!_w.Orb.InPortal && HitTestOrb(i, _w.Orb.Left, _w.Orb.Top))
                {
                    // The orb took the shot.
                }
                else if (Top[i] < 64)
                    Moving[i] = false;
            }
            else if (DecayFrame[i] != 0)
            {
                // Frames run 1 to 7, and the step to 8 frees the slot; DecayQuarter maps frames 1
                // to 3 to 1 and frames 4 to 7 to 2.
                DecayFrame[i]++;
                if (DecayFrame[i] > DecayFrames)
                {
                    DecayFrame[i] = 0;
                    Moving[i] = false;
                }
            }
        }
    }

    /// <summary>The pop cel numerator for rendering.</summary>
    public static int DecayQuarterFor(byte decayFrame) => DecayQuarter(decayFrame);

    /// <summary>
    /// The shot-orb redirect: stops the shot and steers the orb by where it
    /// was hit.
    /// </summary>
    public bool HitTestOrb(int i, int orbLeft, int orbTop)
    {
        if (!Moving[i])
            return false;
        if (!Overlap.XywhXywhLtGt(Left[i], Top[i], W, H, orbLeft, orbTop, 32, 32))
            return false;
        var orb = _w.Orb;
        int dx = Left[i] - orbLeft;
        // dx is the shot's left minus the orb's left: over 8 sends the orb left, exactly 8 stops
        // its sideways motion, and -15 to 7 sends it right.
        if (dx > 8)
            orb.VelocityX = OrbVelocityX.Left4;
        else if (dx == 8)
            orb.VelocityX = OrbVelocityX.Zero;
        else if (dx > -16)
            orb.VelocityX = OrbVelocityX.Right4;
        orb.ForceNew(0, OrbForce.Shot);
        Moving[i] = false;
        // The orb moves by its new velocity at once, on the same frame as the hit.
        orb.MoveX(orb.VelocityX);
        orb.Top += orb.VelocityYUpdate();
        return true;
    }

    /// <summary>
    /// The player-shot-vs-pellet hit.
    /// </summary>
    public bool HitTestPellet(int pelletLeft, int pelletTop)
    {
        for (int i = 0; i < Count; i++)
        {
            // Compares a 14x14 shot box with a 6x6 pellet box; only the first matching shot is
            // spent.
            if (Moving[i] && DecayFrame[i] != 1
                && Overlap.XywhXywhLeGe(Left[i], Top[i], 14, 14,
                    pelletLeft, pelletTop, PelletW - 2, PelletH - 2))
            {
                OnHit(i);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A boss shot-hit window.
    /// </summary>
    public bool HitTestBoss(int hitboxLeft, int hitboxTop, int wMinusShotW, int hMinusShotH)
    {
        for (int i = 0; i < Count; i++)
        {
            // The sizes passed are already reduced by the shot size, so only the shot's top-left
            // point is tested against the window; at most one shot hits per call.
            if (Moving[i] && Overlap.XyXywhLeGe(Left[i], Top[i],
                    hitboxLeft, hitboxTop, wMinusShotW, hMinusShotH))
            {
                OnHit(i);
                return true;
            }
        }
        return false;
    }

    private void OnHit(int i)
    {
        Moving[i] = false;
        DecayFrame[i] = 1;
        _w.Sound.PlaySe(16);
    }

    public void Hash(ref StateHasher h)
    {
        for (int i = 0; i < Count; i++)
        {
            h.Add(Left[i]);
            h.Add(Top[i]);
            h.Add(Moving[i]);
            h.Add(DecayFrame[i]);
        }
    }
}
