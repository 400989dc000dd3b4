/*
 * Moves the bouncing orb each frame: MoveX steps it 4 or 8 pixels sideways and reverses direction
 * at the side limits, while OrbYAxis turns a force value and ForceFrame into a vertical step.
 * Reaching the bottom or top limit clamps Top and starts a new force through ForceNew, which
 * resets ForceFrame; the bottom also zeroes CardComboCur. OrbYAxis keeps Force and VelocityY as
 * doubles, and each bounce derives the next Force from the last VelocityY. Nothing moves while
 * InPortal is set, and EndOfFrame copies the current position into PrevLeft and PrevTop.
 */
namespace Th01.Core.Game;

public sealed class Orb
{
    public const int ForceRepel = -13;
    public const int FramesPerCel = 3;
    public const int Cels = 4;

    public bool InPortal;
    public int Left = Playfield.OrbLeftStart;
    public int Top = Playfield.OrbTopStart;
    public int PrevLeft = Playfield.OrbLeftStart;
    public int PrevTop = Playfield.OrbTopStart;
    public int RotationFrame;
    public int ForceFrame;
    public OrbVelocityX VelocityX;
    public readonly OrbYAxis Y = new();
    private readonly GameWorld _w;

    public Orb(GameWorld w) => _w = w;

    public bool IsMovingLeft
    {
        get => VelocityX is OrbVelocityX.Left4 or OrbVelocityX.Left8;
    }

    public bool IsMovingRight
    {
        get => VelocityX is OrbVelocityX.Right4 or OrbVelocityX.Right8;
    }

    /// <summary>
    /// RotationFrame and VelocityY are left unchanged.
    /// </summary>
    public void StageStart()
    {
        Left = Playfield.OrbLeftStart;
        Top = Playfield.OrbTopStart;
        Y.StageStart();
        ForceFrame = 0;
        VelocityX = OrbVelocityX.Left4;
        PrevLeft = Playfield.OrbLeftStart;
        PrevTop = Playfield.OrbTopStart;
        InPortal = false;
    }

    public int VelocityYUpdate() => Y.Update(ForceFrame);

    /// <summary>
    /// immediate is read only for OrbForce.Immediate. An orb with no sideways velocity landing less
    /// than 17 frames after its last force draws two random numbers, each a 1 in 50 chance to start
    /// rolling left or right; if both succeed, right wins. Random numbers are drawn only in that
    /// case.
    /// </summary>
    public void ForceNew(int immediate, OrbForce kind)
    {
        if (kind == OrbForce.BounceFromSurface)
        {
            Y.BounceFromSurface();
            if (VelocityX == OrbVelocityX.Zero)
            {
                if (ForceFrame < 17 && _w.Rng.Next() % 50 == 0)
                {
                    VelocityX = OrbVelocityX.Left4;
                }
                if (ForceFrame < 17 && _w.Rng.Next() % 50 == 1)
                {
                    VelocityX = OrbVelocityX.Right4;
                }
            }
        }
        if (kind == OrbForce.BounceFromTop)
        {
            Y.BounceFromTop(ForceFrame);
        }
        if (kind == OrbForce.Shot)
        {
            Y.Shot();
        }
        if (kind == OrbForce.Immediate)
        {
            Y.Immediate(immediate);
        }
        ForceFrame = 0;
    }

    // Reverse the orb's horizontal direction.
    public void ReflectX() => VelocityX = VelocityX switch
    {
        OrbVelocityX.Left4 => OrbVelocityX.Right4,
        OrbVelocityX.Right4 => OrbVelocityX.Left4,
        OrbVelocityX.Left8 => OrbVelocityX.Right8,
        OrbVelocityX.Right8 => OrbVelocityX.Left8,
        _ => OrbVelocityX.Zero,
    };

    public void ReflectY()
    {
        Y.Reflect();
        ForceFrame = 0;
    }

    public void MoveX(OrbVelocityX v)
    {
        switch (v)
        {
            case OrbVelocityX.Left4:
                Left -= 4;
                break;
            case OrbVelocityX.Right4:
                Left += 4;
                break;
            case OrbVelocityX.Left8:
                Left -= 8;
                break;
            case OrbVelocityX.Right8:
                Left += 8;
                break;
        }
        // Position is not clamped here; the stored VelocityX is reversed once the orb is at or
        // past a limit, so it may overshoot by up to one step.
        if (Left <= Playfield.OrbLeftMin)
        {
            if (VelocityX == OrbVelocityX.Left4)
            {
                VelocityX = OrbVelocityX.Right4;
            }
            else if (VelocityX == OrbVelocityX.Left8)
            {
                VelocityX = OrbVelocityX.Right8;
            }
        }
        if (Left >= Playfield.OrbLeftMax)
        {
            if (VelocityX == OrbVelocityX.Right4)
            {
                VelocityX = OrbVelocityX.Left4;
            }
            else if (VelocityX == OrbVelocityX.Right8)
            {
                VelocityX = OrbVelocityX.Left8;
            }
        }
    }

    public void Move()
    {
        if (InPortal)
        {
            return;
        }
        MoveX(VelocityX);
        Top += VelocityYUpdate();
        if (IsMovingLeft)
        {
            RotationFrame++;
        }
        if (IsMovingRight)
        {
            RotationFrame--;
        }
        // RotationFrame stays within 0 to 9: counting up wraps 10 to 0, counting down wraps -1 to
        // 9 (4 * 3 - 3), giving AnimCel 0 to 3.
        if (RotationFrame >= 10)
        {
            RotationFrame = 0;
        }
        if (RotationFrame < 0)
        {
            RotationFrame = Cels * FramesPerCel - FramesPerCel;
        }
        // The bounce reads the VelocityY stored by this frame's Update call above.
        if (Top > Playfield.OrbTopMax)
        {
            ForceNew(0, OrbForce.BounceFromSurface);
            Top = Playfield.OrbTopMax;
            _w.CardComboCur = 0;
        }
        if (Top < Playfield.OrbTopMin)
        {
            ForceNew(0, OrbForce.BounceFromTop);
            Top = Playfield.OrbTopMin;
        }
    }

    public int AnimCel => RotationFrame / FramesPerCel;
    public void EndOfFrame()
    {
        PrevLeft = Left;
        PrevTop = Top;
    }

    public void Hash(ref StateHasher h)
    {
        h.Add(Left);
        h.Add(Top);
        h.Add(PrevLeft);
        h.Add(PrevTop);
        h.Add(InPortal);
        h.Add(RotationFrame);
        h.Add(ForceFrame);
        h.Add((int)VelocityX);
        Y.Hash(ref h);
    }
}

public sealed class OrbYAxis
{
    public double Force;
    public double VelocityY;
    private const double CoefficientOfRestitution = 0.78;
    public const double ForceStart = -8.0;

    /// <summary>
    /// Force as fixed point with 8 fraction bits, truncated toward zero; -7.8 gives -1996.
    /// </summary>
    public long ForceQ8 => (long)(Force * 256.0);
    public long ForceBits => System.BitConverter.DoubleToInt64Bits(Force);
    public long VelocityYQ8 => (long)(VelocityY * 256.0);
    // Only the directly settable fields are exposed as long bits.
    public long VelocityYBits
    {
        get => System.BitConverter.DoubleToInt64Bits(VelocityY);
        set => VelocityY = System.BitConverter.Int64BitsToDouble(value);
    }

    public void StageStart() => Force = ForceStart;

    /// <summary>
    /// forceFrame / 5 is integer division, so the step grows by 1 every 5 frames after the last
    /// force; forceFrame 12 with Force -8.0 gives -6. The stored VelocityY, which the bounce
    /// methods read, is clamped to plus or minus 16 (Cels * 4), while the return value is the
    /// unclamped sum truncated toward zero.
    /// </summary>
    public int Update(int forceFrame)
    {
        double velocityY = forceFrame / 5 + Force;
        VelocityY = velocityY;
        if (VelocityY > Orb.Cels * 4.0)
        {
            VelocityY = Orb.Cels * 4.0;
        }
        if (VelocityY < -Orb.Cels * 4.0)
        {
            VelocityY = -Orb.Cels * 4.0;
        }
        return (int)velocityY;
    }

    /// <summary>
    /// A landing at VelocityY 10 gives Force -7.8, so each bounce keeps 78 percent of the speed.
    /// </summary>
    public void BounceFromSurface() => Force = -VelocityY * CoefficientOfRestitution;

    /// <summary>
    /// forceFrame / 4 truncates; VelocityY -6 at forceFrame 9 gives Force 6 - 2 = 4.
    /// </summary>
    public void BounceFromTop(int forceFrame) => Force = -VelocityY - (forceFrame / 4);

    /// <summary>
    /// VelocityY 6 gives Force -10 + 3 = -7.
    /// </summary>
    public void Shot() => Force = -10.0 + (VelocityY / 2.0);

    public void Immediate(int force) => Force = force;

    public void Reflect() => Force = -VelocityY;

    public void Hash(ref StateHasher h)
    {
        h.Add(Force);
        h.Add(VelocityY);
    }
}
